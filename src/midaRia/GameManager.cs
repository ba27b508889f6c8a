/*
 * Keeps a list of game rooms announced over the network and launches game clients. Outgoing room
 * JSON is stamped with the host account, time, network time and IP, prefixed with a type byte and
 * Deflate-compressed. Incoming buffers are decompressed and their type byte checked; room messages
 * are parsed, sorted oldest first and merged into one stored room per account. SetMatchListBox
 * builds m_ListViewInfo from that store, filtered by game code and age, sorted and numbered;
 * GetGameListJson, GetGameRoomInfo and JoinGame read only that list, so it must be rebuilt first.
 * Game paths, the boot node IP and a Windows startup entry come from an options object saved as
 * JSON.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text.Json.Nodes;

using System.Text.Json;
using System.Text;
using System.Collections.Generic;
using System;

namespace midaRia
{
    class GameManager
    {
        /// <summary>
        /// Supplies the last network time used to stamp outgoing rooms and to judge the age of
        /// received ones, so it must be set before packing, receiving or rebuilding the list.
        /// </summary>
        public MainWindow m_mainWindow;
        public string m_PreviousHostAccount;
        /// <summary>
        /// Stamped into every outgoing room, and rooms carrying this account are skipped by
        /// FindGameRoom so a host never joins its own room.
        /// </summary>
        public string m_HostAccount;

        /// <summary>
        /// Moves the current account into m_PreviousHostAccount and clears it; when it is already
        /// null nothing changes, so the previous account is not overwritten with null.
        /// </summary>
        public void ChangeHostAccount()
        {
            if (m_HostAccount == null)
                return;

            m_PreviousHostAccount = m_HostAccount;
            m_HostAccount = null;
        }

        /// <summary>
        /// Typed view of one received room JsonNode. The raw JSON text is kept next to the parsed
        /// fields, and _type and _state are display strings that are filled only by
        /// SetMatchListBox.
        /// </summary>
        public class GameRoomInfo
        {
            public System.Text.Json.Nodes.JsonNode JsonNode;
            public string JsonString;

            public string account { get; set; }
            public string ip { get; set; }
            public string num { get; set; }
            public string code { get; set; }
            public string ver { get; set; }
            public string player { get; set; }
            public string room { get; set; }
            public string map { get; set; }
            public int type { get; set; }
            public int state { get; set; }   // 1: waiting, 2: playing
            public string mac { get; set; }
            public string _type { get; set; }
            public string _state { get; set; }
            public int maxuser { get; set; }
            public int subarg { get; set; }
            public int speed { get; set; }
            public int maptype { get; set; }
            public uint networktime { get; set; }
            public DateTime time { get; set; } = DateTime.Now;

            /// <summary>
            /// Each key is read with TryGetValue; a missing key leaves the local default (null, 0
            /// or the construction time), but a present key of the wrong kind makes TryGetValue
            /// write default(T), e.g. an unreadable "time" becomes DateTime.MinValue rather than
            /// now.
            /// </summary>
            public GameRoomInfo(JsonNode jsonNode)
            {
                this.JsonNode = jsonNode;
                // The raw text is what GameRoomListToJson emits, so keys this class does not model
                // still reach the list output.
                this.JsonString = jsonNode.ToJsonString();
                string account = null;
                DateTime time = DateTime.Now;
                string ip = null;
                string num = null; 
                string code = null;
                string ver = null;
                string player = null;
                string room = null;
                string map = null;
                int type = 0;
                int state = 0;
                string mac = null;
                int maxuser = 0;
                int subarg = 0;
                int speed = 0;
                int maptype = 0;
                uint networktime = 0;

                jsonNode["account"]?.AsValue().TryGetValue<string>(out account);
                jsonNode["time"]?.AsValue().TryGetValue<DateTime>(out time);
                jsonNode["ip"]?.AsValue().TryGetValue<string>(out ip);
                jsonNode["num"]?.AsValue().TryGetValue<string>(out num);
                jsonNode["code"]?.AsValue().TryGetValue<string>(out code);
                jsonNode["ver"]?.AsValue().TryGetValue<string>(out ver);
                jsonNode["player"]?.AsValue().TryGetValue<string>(out player);
                jsonNode["room"]?.AsValue().TryGetValue<string>(out room);
                jsonNode["map"]?.AsValue().TryGetValue<string>(out map);
                jsonNode["type"]?.AsValue().TryGetValue<int>(out type);
                jsonNode["state"]?.AsValue().TryGetValue<int>(out state);
                jsonNode["mac"]?.AsValue().TryGetValue<string>(out mac);
                jsonNode["maxuser"]?.AsValue().TryGetValue<int>(out maxuser);
                jsonNode["subarg"]?.AsValue().TryGetValue<int>(out subarg);
                jsonNode["speed"]?.AsValue().TryGetValue<int>(out speed);
                jsonNode["maptype"]?.AsValue().TryGetValue<int>(out maptype);
                jsonNode["networktime"]?.AsValue().TryGetValue<uint>(out networktime);

                this.account = account;
                this.time = time;
                this.ip = ip;
                this.num = num;
                this.code = code;
                this.ver = ver;
                this.player = player;
                this.room = room;
                this.map = map;
                this.type = type;
                this.state = state;
                this.mac = mac;
                this.maxuser = maxuser;
                this.subarg = subarg;
                this.speed = speed;
                this.maptype = maptype;
                this.networktime = networktime;

            }
        }
        /// <summary>
        /// Rooms without a network time are treated as active only while their "time" is less than
        /// this many minutes old.
        /// </summary>
        public const int MAX_LIST_ACTIVE_MINUTE = 10;
        /// <summary>
        /// One stored room per account; entries are only ever replaced by newer ones, never
        /// dropped, so staleness is filtered again when the list is built.
        /// </summary>
        private Dictionary<string, JsonNode> m_DicGameRoomInfo = new Dictionary<string, JsonNode>();
        /// <summary>
        /// Filtered, sorted and numbered rooms for display, rebuilt by SetMatchListBox and read by
        /// the lookup methods.
        /// </summary>
        public List<GameRoomInfo> m_ListViewInfo = new List<GameRoomInfo>();

        /// <summary>
        /// Round-trips the message through GameRoomInfo with default serializer options, so only
        /// its public properties are written and other keys in msg are lost; returns null on any
        /// failure.
        /// </summary>
        public byte[] PackTxClientMessage_old(string msg)
        {
            byte[] txmsg = null;
            try
            {
                GameRoomInfo info = JsonSerializer.Deserialize<GameRoomInfo>(msg,GalnoZo.AppJson.Options);
                if (info != null)
                {
                    info.account = m_HostAccount;
                    info.time = DateTime.Now;
                    info.networktime = m_mainWindow.get_last_network_time();
                    // The local IP is filled in only when the message did not carry one.
                    if(info.ip == null) info.ip = GetLocalIP();

                    string jsonString = JsonSerializer.Serialize(info, typeof(GameRoomInfo));

                    txmsg = EncodeTxPacket(Encoding.UTF8.GetBytes(jsonString), TagMsgType.room);
                }
                else
                {
                    MessageBox.Show("Failed JSon : " + msg);
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Exception : " + ex.Message);
                Console.WriteLine(ex.Message);
            }

            return txmsg;
        }
        /// <summary>
        /// Parses msg, overwrites account, time and networktime, adds the local IP only when "ip"
        /// is absent or JSON null, and keeps every other key. Input that is not a JSON object (bad
        /// text, "null", an array) throws inside the try, shows a message box and yields null.
        /// </summary>
        public byte[] PackTxClientMessage(string msg)
        {
            try
            {
                JsonNode jsonNode = JsonNode.Parse(msg);
                jsonNode["account"] = m_HostAccount;
                // The DateTime is stored as an ISO string, which receivers read back with
                // TryGetValue<DateTime>.
                jsonNode["time"] = DateTime.Now;
                jsonNode["networktime"] = m_mainWindow.get_last_network_time();
                if (jsonNode["ip"] == null) jsonNode["ip"] = GetLocalIP();

                string jsonString = jsonNode.ToJsonString();

                // The result is the Deflate stream of [room type byte][UTF-8 JSON].
                return EncodeTxPacket(Encoding.UTF8.GetBytes(jsonString), TagMsgType.room);

            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Exception : " + ex.Message);
                Console.WriteLine(ex.Message);
            }

            return null;
        }


        /// <summary>
        /// Decompresses each buffer; its first byte is the message type and the rest is UTF-8 text.
        /// Every non-subscribe payload is returned as a string in arrival order, and room payloads
        /// are also parsed, sorted and merged into m_DicGameRoomInfo. Null, empty or undecodable
        /// buffers and packets under two bytes are skipped.
        /// </summary>
        public List<string> RecvNodeMessage(List<byte[]> listTx)
        {
            List<JsonNode> listJson = new List<JsonNode>();
            List<string> listMsg = new List<string>();
            foreach (byte[] tx in listTx)
            {
                if (tx != null)
                {
                    if (tx.Length >= 1)
                    {
                        // Null here means the buffer was not a valid Deflate stream.
                        byte[] packet = DecodeTxPacket(tx);
                        if (packet != null)
                        {
                            // At least the type byte plus one payload byte are required.
                            if (packet.Length >= 2)
                            {

                                byte id = packet[0];
                                string msg = Encoding.UTF8.GetString(packet, 1, packet.Length - 1);
                                // ID가 0 이면 로컬 브로드케스트 때문에  self loopback 메시지 
                                if (id != TagMsgType.subscribe) listMsg.Add(msg);

                                if (id == TagMsgType.room)
                                {
                                    try
                                    {
                                        // The payload is copied without the type byte so
                                        // JsonNode.Parse reads only the UTF-8 JSON; malformed JSON
                                        // is dropped silently by the empty catch.
                                        byte[] binary_json = new byte[packet.Length - 1];
                                        System.Array.Copy(packet, 1, binary_json, 0, packet.Length - 1);

                                        JsonNode jsonNode = JsonNode.Parse(binary_json);
                                        if (jsonNode != null)
                                        {
                                            listJson.Add(jsonNode);
                                        }
                                    }
                                    catch { }

                                }
                            }
                        }
                    }
                }
            }

            // sort networktime
            listJson.Sort((JsonNode a, JsonNode b) =>
            {
                // Orders rooms oldest first so later updates for the same account are merged last
                // and win. When both have a nonzero networktime only that is compared, and equal
                // values count as equal with no fallback to time; otherwise "time" decides.
                // Example: networktime 500 against 0 falls back to comparing time. List.Sort is
                // not stable, so equal rooms may swap.
                uint anetworktime = 0;
                uint bnetworktime = 0;
                DateTime atime = DateTime.Now;
                DateTime btime = DateTime.Now;
                try
                {
                    a["networktime"]?.AsValue().TryGetValue<uint>(out anetworktime);
                    b["networktime"]?.AsValue().TryGetValue<uint>(out bnetworktime);

                    a["time"]?.AsValue().TryGetValue<DateTime>(out atime);
                    b["time"]?.AsValue().TryGetValue<DateTime>(out btime);
                }
                catch { return 0; }

                if (anetworktime != 0 && bnetworktime != 0)
                {
                    if (anetworktime > bnetworktime)
                        return 1;
                    else if (anetworktime < bnetworktime)
                        return -1;
                }
                else
                {
                    TimeSpan errorMiliSecond = atime - btime;
                    if (errorMiliSecond.TotalMilliseconds > 0)
                        return 1;
                    else if (errorMiliSecond.TotalMilliseconds < 0)
                        return -1;
                }
                return 0;

            });
            // 삭제해야 할 기존 룸은 삭제하기
            foreach (JsonNode item in listJson)
            {
                // Merges each sorted room into the per-account store; rooms without a readable
                // string account are ignored.
                if (item != null)
                {
                    string account = null;
                    uint networktime = 0;
                    DateTime timestamp = DateTime.Now;

                    item["account"]?.AsValue().TryGetValue<string>(out account);
                    item["networktime"]?.AsValue().TryGetValue<uint>(out networktime);
                    item["time"]?.AsValue().TryGetValue<DateTime>(out timestamp);
                    if (account != null)
                    {
                        if (m_DicGameRoomInfo.ContainsKey(account))
                        {
                            JsonNode value = m_DicGameRoomInfo[account];
                            if (value != null)
                            {
                                uint networktime_old = 0;
                                DateTime time_old = DateTime.Now;
                                value["networktime"]?.AsValue().TryGetValue<uint>(out networktime_old);
                                value["time"]?.AsValue().TryGetValue<DateTime>(out time_old);
                                // An incoming networktime wins when it is not smaller than the
                                // stored one; a stored room without networktime reads as 0, so any
                                // nonzero incoming value replaces it, and an equal value also
                                // replaces it.
                                if (networktime != 0)
                                {
                                    if (networktime >= networktime_old)
                                    {
                                        m_DicGameRoomInfo.Remove(account);      // 기존사용자 지우고
                                        m_DicGameRoomInfo.Add(account, item);    // 수정사항 : 추가
                                    }
                                }
                                else
                                {
                                    // Without a network time the incoming "time" must be strictly
                                    // later than the stored one; an equal time keeps the existing
                                    // room.
                                    TimeSpan errorMiliSecond = timestamp - time_old;
                                    if (errorMiliSecond.TotalMilliseconds > 0)  // less than 1 ms, we can't ignore this item!!!
                                    {
                                        m_DicGameRoomInfo.Remove(account);      // 기존사용자 지우고
                                        m_DicGameRoomInfo.Add(account, item);    // 수정사항 : 추가
                                    }

                                }
                            }
                        }
                        else   // 기존 Dictionary 에 DB가 없다면 DB를 추가해 준다.
                        {
                            // A new account is added only if its networktime is less than 600
                            // units behind the current network time. The uint difference is cast
                            // to int, so a slightly newer stamp gives a negative value: last 100,
                            // room 105 gives -5, -5/600 is 0, accepted; a room 599 behind gives 0,
                            // accepted; one 600 behind gives 1, rejected.
                            if (networktime != 0)
                            {
                                int errorTime = (int)(m_mainWindow.get_last_network_time() - networktime);
                                if (errorTime == 0 || (errorTime / 600) < 1) // 지금 시간은 1시에 방을 생성했으나 1시 20분에 받은 메시지라면? 다시 지워 주는게 맞다
                                {
                                    m_DicGameRoomInfo.Add(account, item);
                                }
                            }
                            else
                            {
                                // A missing "time" leaves timestamp at now, so such a room is
                                // accepted; an unreadable one becomes DateTime.MinValue and is
                                // rejected; a future time gives a negative age and is accepted.
                                TimeSpan errorMiliSecond = DateTime.Now - timestamp;
                                if (MAX_LIST_ACTIVE_MINUTE > errorMiliSecond.TotalMinutes)  // 10Min 안에 생성된 리스트임
                                {
                                    m_DicGameRoomInfo.Add(account, item);
                                }
                            }
                        }
                    }

                }
            }

            return listMsg;

        }

        /// <summary>
        /// Takes rooms from m_ListViewInfo whose code matches (a null filter matches all) and whose
        /// state is 1 or 2, and returns the last maxNum of them, in list order, as a JSON array
        /// string, or an empty string when none qualify. Example: 5 active rooms with maxNum 3
        /// copies entries 2 to 4.
        /// </summary>
        public string GetGameListJson(int maxNum, string codeFilter)
        {
            List<GameRoomInfo> listActiveViewInfo = new List<GameRoomInfo>();

            for (int i = 0; i < m_ListViewInfo.Count; i++)
            {
                if (codeFilter != null)
                {
                    if (m_ListViewInfo[i].code != codeFilter)
                        continue;
                }

                if (m_ListViewInfo[i].state == 1 || m_ListViewInfo[i].state == 2)
                {
                    listActiveViewInfo.Add(m_ListViewInfo[i]);
                }
            }

            if (listActiveViewInfo.Count == 0)
                return string.Empty;

            GameRoomInfo[] jarray = listActiveViewInfo.ToArray();

            if (jarray == null)
                return string.Empty;

            // 하나라도 없으면 배열을 복사해 두고 넘겨 준다.
            if (jarray.Length < maxNum)
            {
                // When fewer rooms than maxNum exist all are returned; exactly maxNum takes the
                // copy path with offset 0, giving the same result.
                return GameRoomListToJson(jarray);
            }

            GameRoomInfo[] glist = new GameRoomInfo[maxNum];
            System.Array.Copy(jarray, jarray.Length - maxNum, glist, 0, maxNum);
            return GameRoomListToJson(glist);

        }

        /// <summary>
        /// Joins each room's raw JSON text with commas inside brackets, skipping rooms whose text
        /// is null, and returns an empty string instead of "[]" when nothing was added.
        /// </summary>
        private string GameRoomListToJson(GameRoomInfo[] list)
        {
            // 우선 StringBuilder 생성
            StringBuilder jb = new StringBuilder("[");
            int num = 0;
            // Add Items

            foreach (GameRoomInfo item in list)
            {
                if (item.JsonString != null)
                {
                    // 한 줄씩 입력
                    if (num > 0)
                        jb.Append(",");

                    jb.Append(item.JsonString);
                    num++;
                }
            }

            // End Bracket ]
            jb.Append(']');

            if (num == 0)
                return "";
            return jb.ToString();
        }


        /// <summary>
        /// Rebuilds m_ListViewInfo from m_DicGameRoomInfo, keeping rooms whose code equals gameCode
        /// and that are still fresh. A room with a network time is fresh when under 600 units
        /// behind the current network time (same rule as in RecvNodeMessage); any other room is
        /// fresh when its "time" is under MAX_LIST_ACTIVE_MINUTE old. The kept rooms are then
        /// sorted and numbered.
        /// </summary>
        public void SetMatchListBox(ListView listView, string gameCode)
        {
            int idx = 0;
            m_ListViewInfo.Clear();
            foreach (var item in m_DicGameRoomInfo)
            {
                // A new GameRoomInfo is built on every call, so display fields set on a previous
                // rebuild do not carry over.
                GameRoomInfo info = new GameRoomInfo(item.Value);
                if (info.networktime != 0 && info.code == gameCode)
                {
                    int errorTime = (int)(m_mainWindow.get_last_network_time() - info.networktime);
                    if (errorTime == 0 || (errorTime / 600) < 1) // 지금 시간은 1시에 방을 생성했으나 1시 20분에 받은 메시지라면? 다시 지워 주는게 맞다
                    {
                        string sState = "";
                        switch (info.state)
                        {
                            case 1:
                                sState = "Waiting"; break;
                            case 2:
                                sState = "Playing"; break;
                        }
                        // Negative states are hidden; states other than 1 and 2 are listed with an
                        // empty state text.
                        if (info.state >= 0)
                        {
                            info.num = "00";
                            info._type = info.type.ToString();

                            info._state = sState;
                            m_ListViewInfo.Add(info);
                        }
                    }
                }
                else
                {
                    // Rooms with a network time but another game code also reach this branch, and
                    // the code check below still excludes them.
                    TimeSpan errorMiliSecond = DateTime.Now - info.time;
                    if (errorMiliSecond.TotalMinutes < MAX_LIST_ACTIVE_MINUTE)  // 10분 안에 받은 것만 표시 해 준다.
                    {
                        if (info.code == gameCode) // 게임 코드가 일치하는 것만 표시한다. 
                        {
                            string sState = "";
                            switch (info.state)
                            {
                                case 1:
                                    sState = "Waiting"; break;
                                case 2:
                                    sState = "Playing"; break;

                            }

                            if (info.state >= 0)
                            {
                                info.num = "00";
                                info._type = info.type.ToString();

                                info._state = sState;
                                m_ListViewInfo.Add(info);
                            }
                        }
                    }
                }
            }


            // Sorts by networktime descending, so rooms without one (0) end up last: 700, 0, 900
            // becomes 900, 700, 0.
            if (m_ListViewInfo.Count >= 2)
            {
                // sorting networktime
                m_ListViewInfo.Sort((GameRoomInfo l, GameRoomInfo r) =>
                {
                    if (l.networktime < r.networktime)
                        return 1;
                    else if (l.networktime == r.networktime)
                        return 0;
                    else
                        return -1;

                });
            }

            // Overwrites the "00" placeholder with the 1-based position in two digits, e.g. "01",
            // "02"; from 100 on it becomes three digits.
            for (int i = 0; i < m_ListViewInfo.Count; i++)
            {
                var item = m_ListViewInfo[i];
                item.num = (idx + 1).ToString("00");
                idx++;
            }

        }

        /// <summary>
        /// Returns the room at a position in the current displayed list, or null outside its range.
        /// </summary>
        public GameRoomInfo GetGameRoomInfo(int index)
        {
            if (index >= 0 && index < m_ListViewInfo.Count)
            {
                return m_ListViewInfo[index];
            }
            else
                return null;

        }



        /// <summary>
        /// Returns the first room in list order (highest networktime first) that belongs to another
        /// account, has a "time" under MAX_LIST_ACTIVE_MINUTE old and matches code. A type or state
        /// of 0 or less matches any value.
        /// </summary>
        private GameRoomInfo FindGameRoom(string code, int type, int state)
        {
            foreach (var item in m_ListViewInfo)
            {
                TimeSpan ts = DateTime.Now - item.time;

                if (item.account != m_HostAccount && ts.TotalMinutes < MAX_LIST_ACTIVE_MINUTE && item.code == code)
                {
                    if (type > 0 && item.type != type)
                        continue;

                    if (state > 0 && item.state != state)
                        continue;

                    return item;
                }
            }
            return null;
        }


        /// <summary>
        /// Only waiting rooms (state 1) are joined, and a joinType of 0 accepts any type. The
        /// result is true whenever a room is found, whatever the launch returns.
        /// </summary>
        public bool JoinGame(string gameCode, string playerName, int joinType)
        {
            GameRoomInfo info = FindGameRoom(gameCode, joinType, 1);
            if (info != null)
            {
                LauchGameClient(gameCode, playerName, info);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The room is serialized from its typed properties with default options, so the -info
        /// argument carries those fields rather than the raw received JSON; a serialization failure
        /// returns false.
        /// </summary>
        public bool LauchGameClient(string gameCode, string playerName, GameRoomInfo info)
        {
            string jsonString = null;
            try
            {
                jsonString = JsonSerializer.Serialize(info);
            }
            catch (System.Exception) { }

            return (jsonString != null) ? LauchGameClient(gameCode, playerName, jsonString) : false;
        }


        /// <summary>
        /// Looks up the executable for gameCode and starts it, with its folder as working
        /// directory, unless the file is missing or a process from the same path is running.
        /// Example: player a"b and info {"x":1} give -name="ab" -info={"x":1}. Args stay null only
        /// when both are empty strings; a null player with some info gives -name="".
        /// </summary>
        public bool LauchGameClient(string gameCode, string player, string info)
        {
            string gamepath = m_GameNodeOption.GetPath(gameCode);
            if (gamepath == null) return false;

            string args = null;
            if(player != "" || info != "")
                args = "-name=\"" + player?.Replace("\"", "") + "\" -info=" + info;
            FileInfo fi = new FileInfo(gamepath);

            if (fi.Exists)
            {
                Process game_process = GetLiveApp(gamepath);
                if (game_process == null)
                {
                    ProcessStartInfo startinfo = new ProcessStartInfo(gamepath, args);
                    startinfo.WorkingDirectory = fi.Directory.FullName;
                    Process.Start(startinfo);
                    return true;
                }
                else
                {
                    MessageBox.Show("The game is already running.\r\nPlease exit and try again.", "GalnoZo",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            return false;
        }

        /// <summary>
        /// Prepends msg_type to the payload and Deflate-compresses the whole buffer. The inner
        /// using must close the DeflateStream before ToArray so its final block is flushed;
        /// MemoryStream.ToArray still works after that close also closes the MemoryStream.
        /// </summary>
        public static byte[] EncodeTxPacket(byte[] packet, byte msg_type = TagMsgType.chat)
        {
            Console.WriteLine("압축전 문자열 바이트: {0}", packet.Length);

            byte[] unzip_packet = new byte[packet.Length + 1];
            System.Array.Copy(packet, 0, unzip_packet, 1, packet.Length);
            unzip_packet[0] = msg_type;
            byte[] compt;
            using (MemoryStream compressedStream = new MemoryStream())
            {
                using (DeflateStream compressionStream = new DeflateStream(compressedStream, CompressionMode.Compress))
                {
                    compressionStream.Write(unzip_packet, 0, unzip_packet.Length);
                }

                compt = compressedStream.ToArray();

                Console.WriteLine("Deflate 압축 알고리즘을 사용하여 압축한 문자열 바이트: {0}", compt.Length);
            }

            return compt;
        }

        /// <summary>
        /// Reverses EncodeTxPacket, returning the decompressed bytes with the type byte still
        /// first, or null when the data is not valid Deflate.
        /// </summary>
        public static byte[] DecodeTxPacket(byte[] packet)
        {
            try
            {
                MemoryStream decompressedStream = new MemoryStream();

                using (MemoryStream sourceStream = new MemoryStream(packet))
                {
                    using (DeflateStream decompressionStream = new DeflateStream(sourceStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedStream);
                        decompressionStream.Close();
                    }
                }

                byte[] ret = decompressedStream.ToArray();
                decompressedStream.Dispose();
                return ret;

            }
            catch (System.Exception)
            {

            }

            return null;
        }


        /// <summary>
        /// Returns the first IPv4 address of this host's DNS entry, or the fallback text when none
        /// exists, and that text then goes into the room's "ip" field. DNS exceptions are not
        /// caught here.
        /// </summary>
        public static string GetLocalIP()
        {   // local ip
            string ip = "Not available, please check your network seetings!";
            foreach (IPAddress addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ip = addr.ToString();
                    break;
                }
            }

            return ip;
        }

        public string GetBootNodeIP()
        {
            return m_GameNodeOption.BootNodeIP;
        }



        /// <summary>
        /// Replaced by a newly deserialized object when LoadGameNodeOption reads the options file.
        /// </summary>
        private GameNodeOption m_GameNodeOption = new GameNodeOption();

        /// <summary>
        /// Options persisted as JSON in a file named by iniFile, a relative path resolved against
        /// the current working directory. gamePath maps a game code to its executable path.
        /// </summary>
        private class GameNodeOption
        {
            public const string iniFile = "GameNodeOption.ini";
            public bool AutoStartNode { get; set; }
            public bool WinBootStart { get; set; }
            public string BootNodeIP { get; set; } = "192.168.1.8";

            public Dictionary<string, string> gamePath { get; set; } = new Dictionary<string, string>();

            /// <summary>
            /// Returns null for an unknown code; a null gameCode throws from
            /// Dictionary.TryGetValue.
            /// </summary>
            public string GetPath(string gameCode)
            {
                string path = null;
                gamePath.TryGetValue(gameCode, out path);

                return path;
            }

        }


        /// <summary>
        /// Copies the UI values into the options (the bool casts require the check boxes not to be
        /// indeterminate), writes them as JSON, and logs any write failure. The startup entry is
        /// updated even when the write fails.
        /// </summary>
        public void SaveGameNodeOption(System.Windows.Controls.CheckBox cbWinBootStart, System.Windows.Controls.CheckBox cbAutoStart,
            System.Windows.Controls.TextBox tbBootNodeIP, Dictionary<string, System.Windows.Controls.TextBox> textGamePath)
        {
            m_GameNodeOption.AutoStartNode = (bool)cbAutoStart.IsChecked;
            m_GameNodeOption.WinBootStart = (bool)cbWinBootStart.IsChecked;
            m_GameNodeOption.BootNodeIP = tbBootNodeIP.Text;
            m_GameNodeOption.gamePath.Clear();
            foreach (var item in textGamePath)
            {
                m_GameNodeOption.gamePath.Add(item.Key, item.Value.Text);
            }

            try
            {
                string json = JsonSerializer.Serialize(m_GameNodeOption);

                // To write json to a file :
                File.WriteAllText(GameNodeOption.iniFile, json);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("SaveGameNodeOption :" + ex.Message);
            }

            // "hide" is appended to the startup command as its argument.
            SetWindowStartUp("GalnoZo", m_GameNodeOption.WinBootStart, "hide");
        }

        /// <summary>
        /// When the options file exists, deserializes it, pushes it into the controls and returns
        /// true; a parse error is only logged and returns false, while a read error escapes.
        /// Without the file, sets default check states, takes the boot node IP from the text box,
        /// clears every path box and tries to find one known executable, then returns false.
        /// </summary>
        public bool LoadGameNodeOption(System.Windows.Controls.CheckBox cbWinBootStart, System.Windows.Controls.CheckBox cbAutoStart,
            System.Windows.Controls.TextBox tbBootNodeIP, Dictionary<string, System.Windows.Controls.TextBox> textGamePath)
        {
            bool isIni = new FileInfo(GameNodeOption.iniFile).Exists;
            if (isIni)
            {
                // To read from a file :
                string json = File.ReadAllText(GameNodeOption.iniFile);
                try
                {
                    m_GameNodeOption = JsonSerializer.Deserialize<GameNodeOption>(json, GalnoZo.AppJson.Options);
                    RestoreGameNodeOption(cbWinBootStart, cbAutoStart, tbBootNodeIP, textGamePath);
                    return true;
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("LoadGameNodeOption :" + ex.Message);
                }

            }
            else
            {
                cbWinBootStart.IsChecked = false;
                cbAutoStart.IsChecked = true;
                // Here the value flows from the text box into the options, the reverse of
                // RestoreGameNodeOption.
                m_GameNodeOption.BootNodeIP = tbBootNodeIP.Text;
                foreach (var item in textGamePath)
                {
                    item.Value.Text = "";
                }
                if (textGamePath.ContainsKey("BRISATRO"))
                {
                    string outpath = string.Empty;
                    if (find_GameExePath(out outpath,"KingdomUnderFire.exe"))
                    {
                        textGamePath["BRISATRO"].Text = outpath;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the folder two levels above this process's executable, recursively and
        /// including hidden and system files, for a .exe whose full path contains the given name
        /// after position 0, and returns the first hit. Example: C:\A\B\app.exe searches C:\A. The
        /// match is a case-sensitive substring test.
        /// </summary>
        public bool find_GameExePath(out string gamepath, string game_excute_filename )
        {
            gamepath = string.Empty;
            string strprocpath = Process.GetCurrentProcess().MainModule.FileName;
            string parent1 = string.Empty;
            string parent2 = string.Empty;
            int pos = 0;
            pos = strprocpath.LastIndexOf("\\");
            if (pos > 0) parent1 = strprocpath.Substring(0, pos);   // pos로 현재 폴더가 들어간다.
            pos = parent1.LastIndexOf("\\");
            if(pos > 0)
            {
                parent2 = parent1.Substring(0, pos);
            }
            else
            {
                parent2 = parent1;
            }

            string[] exe_paths = Directory.GetFiles(parent2, "*.exe", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 });
            if (exe_paths == null || exe_paths.Length == 0) return false;

            for (int i = 0; i < exe_paths.Length; i++)
            {
                int pos_end_exe = exe_paths[i].IndexOf(game_excute_filename);
                if(pos_end_exe > 0)
                {
                    gamepath = exe_paths[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pushes the options into the controls; path boxes whose key has no stored path keep their
        /// current text.
        /// </summary>
        public void RestoreGameNodeOption(System.Windows.Controls.CheckBox cbWinBootStart, System.Windows.Controls.CheckBox cbAutoStart,
            System.Windows.Controls.TextBox tbBootNodeIP, Dictionary<string, System.Windows.Controls.TextBox> textGamePath)
        {
            cbAutoStart.IsChecked = m_GameNodeOption.AutoStartNode;
            cbWinBootStart.IsChecked = m_GameNodeOption.WinBootStart;
            tbBootNodeIP.Text = m_GameNodeOption.BootNodeIP;
            foreach (var item in textGamePath)
            {
                string path;
                if (m_GameNodeOption.gamePath.TryGetValue(item.Key, out path))
                {
                    item.Value.Text = path;
                }
            }

        }

        /// <summary>
        /// Builds the quoted executable path plus args. Enabling writes the value under the current
        /// user's Run key only when the local machine's Run key has no value of that name;
        /// disabling deletes the current user's value without failing if it is absent.
        /// </summary>
        private void SetWindowStartUp(string appName, bool enable, string args)
        {
            string procpath = Process.GetCurrentProcess().MainModule.FileName;
            if (args != null)
                procpath = "\"" + procpath + "\" " + args;

            if (OperatingSystem.IsWindows())
            {
                const string userRoot = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
                RegistryKey startupKey = Registry.LocalMachine.OpenSubKey(userRoot);

                if (enable == true)
                {
                    if (startupKey.GetValue(appName) == null)
                    {
                        startupKey.Close();

                        startupKey = Registry.CurrentUser.OpenSubKey(userRoot, true);
                        startupKey.SetValue(appName, procpath);
                        startupKey.Close();
                    }
                    else
                        startupKey.Close();
                }
                else
                {
                    // remove startup
                    startupKey.Close();
                    startupKey = Registry.CurrentUser.OpenSubKey(userRoot, true);
                    startupKey.DeleteValue(appName, false);
                    startupKey.Close();


                }


            }
        }
        /// <summary>
        /// Finds a running process started from the same executable, using the file name without
        /// its extension as the process name ("game.exe" gives "game") and then comparing full
        /// paths case-insensitively. Names with no dot, or only a leading dot, return null.
        /// </summary>
        private Process GetLiveApp(string path)
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists)
                return null;

            int dot = fi.Name.LastIndexOf('.');
            if (dot <= 0) return null;


            string process_name = fi.Name.Remove(dot);

            Process[] processes = Process.GetProcessesByName(process_name);

            foreach (Process p in processes)
            {
                if (p.HandleCount > 0 && p.MainModule.FileName.ToLower() == fi.FullName.ToLower())
                {
                    return p;
                }

            }

            return null;
        }


    }



}
