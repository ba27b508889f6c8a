using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using GalnoZo;
using midaRia;
using Xunit;

namespace JalveDor.Tests
{
    public class GameMessageTests
    {
        [Fact]
        public void StartArgumentJsonHoldsExactlyTheOptionsSet()
        {
            var argument = new LocusNode.StartArgument();
            argument.SetGame();
            argument.SetBootAddr("boot.local:30803");
            argument.SetRpcPort(9601);
            argument.SetDataPath("");

            JsonObject json = JsonNode.Parse(argument.ToJson()).AsObject();

            Assert.Equal(new[] { "BootAddr", "DataPath", "Game", "RpcPort" }, json.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
            Assert.True(json["Game"].GetValue<bool>());
            Assert.Equal("boot.local:30803", json["BootAddr"].GetValue<string>());
            Assert.Equal(9601, json["RpcPort"].GetValue<int>());
            Assert.Equal("", json["DataPath"].GetValue<string>());
        }

        static byte[] Record(byte type, string account, int height, byte hashByte, byte[] data)
        {
            var stream = new MemoryStream();
            stream.WriteByte(type);
            var accountBytes = new byte[GalnoZo.JalveDor.Types.AddrStringSize];
            Encoding.ASCII.GetBytes(account).CopyTo(accountBytes, 0);
            stream.Write(accountBytes);
            stream.Write(BitConverter.GetBytes(height));
            stream.Write(Enumerable.Repeat(hashByte, GalnoZo.JalveDor.Types.DigestSize).ToArray());
            stream.Write(BitConverter.GetBytes(data.Length));
            stream.Write(data);
            return stream.ToArray();
        }

        [Fact]
        public void ReadSubscirbeTxDataReadsRecordsLaidOneAfterAnother()
        {
            byte[] first = Record(GalnoZo.JalveDor.SubscribeCallBackType.CBT_GameData, "HostA", 7, 0xAB, new byte[] { 1, 2, 3 });
            byte[] second = Record(GalnoZo.JalveDor.SubscribeCallBackType.CBT_GameChat, new string('G', 42), 0x01020304, 0xCD, Encoding.UTF8.GetBytes("hello"));
            byte[] both = first.Concat(second).ToArray();
            IntPtr ptr = Marshal.AllocHGlobal(both.Length);
            try
            {
                Marshal.Copy(both, 0, ptr, both.Length);
                var stream = new LocusSubscribeDataStream();

                Assert.Equal(first.Length, stream.ReadSubscirbeTxData(out LocusSubscribeCallBackData a, ptr));
                Assert.Equal(second.Length, stream.ReadSubscirbeTxData(out LocusSubscribeCallBackData b, IntPtr.Add(ptr, first.Length)));

                Assert.Equal((GalnoZo.JalveDor.SubscribeCallBackType.CBT_GameData, "HostA", 7), (a.cbtType, a.account, a.height));
                Assert.Equal(Enumerable.Repeat((byte)0xAB, 32), a.txHash);
                Assert.Equal(new byte[] { 1, 2, 3 }, a.txData);
                Assert.Equal((GalnoZo.JalveDor.SubscribeCallBackType.CBT_GameChat, new string('G', 42), 0x01020304), (b.cbtType, b.account, b.height));
                Assert.Equal("hello", Encoding.UTF8.GetString(b.txData));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        [Fact]
        public void TxPacketDecodesBackToTypeAndText()
        {
            byte[] packet = GameManager.EncodeTxPacket(Encoding.UTF8.GetBytes("{\"room\":\"방\"}"), TagMsgType.room);
            byte[] decoded = GameManager.DecodeTxPacket(packet);

            Assert.Equal(TagMsgType.room, decoded[0]);
            Assert.Equal("{\"room\":\"방\"}", Encoding.UTF8.GetString(decoded, 1, decoded.Length - 1));
            // A packet still behind its tag does not decode.
            Assert.Null(GameManager.DecodeTxPacket(Encoding.UTF8.GetBytes("game").Concat(packet).ToArray()));
        }

        static GameManager.GameRoomInfo Room(string code, int state, uint networktime)
        {
            return new GameManager.GameRoomInfo(new JsonObject { ["code"] = code, ["state"] = state, ["networktime"] = networktime, ["room"] = "r" + networktime });
        }

        [Fact]
        public void GameListKeepsActiveRoomsOfTheCodeAndTheNewestMaxNum()
        {
            var manager = new GameManager();
            // Newest first, the order SetMatchListBox leaves the list in.
            manager.m_ListViewInfo.AddRange(new[]
            {
                Room("BRISATRO", 1, 50), Room("WinDerby", 1, 40), Room("BRISATRO", 0, 30),
                Room("BRISATRO", 2, 20), Room("BRISATRO", 1, 10),
            });

            string[] Rooms(string json) => JsonNode.Parse(json).AsArray().Select(n => n["room"].GetValue<string>()).ToArray();

            Assert.Equal(new[] { "r50", "r20", "r10" }, Rooms(manager.GetGameListJson(80, "BRISATRO")));
            Assert.Equal(new[] { "r50", "r20" }, Rooms(manager.GetGameListJson(2, "BRISATRO")));
            Assert.Equal(new[] { "r50", "r40", "r20", "r10" }, Rooms(manager.GetGameListJson(80, null)));
            Assert.Equal(string.Empty, manager.GetGameListJson(80, "Fortress"));
        }
    }
}
