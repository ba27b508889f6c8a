/*
 * The main window's game side: the game client's window messages (answered through the shared
 * memory blocks of the client's port), the node's game data and chat records read into the match
 * list, the command tab and the chat list, and the game data the launcher publishes. Everything
 * published is the tag's bytes followed by a GameManager.EncodeTxPacket packet; the tag is taken off
 * again when a record comes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GalnoZo;

namespace midaRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs a handshake followed by requests: a client first sends the create-shared-memory
        /// message with its port in lParam, which ties its window handle (wParam) to a pair of
        /// blocks. Later messages from that handle that carry input give its byte count in lParam
        /// and read it from the Recv block. Answers longer than a number go to the Send block, and
        /// the count of bytes written becomes the message result. Every publish ends in
        /// PublishNodeData, and parseGameTag and parseGameChat turn the node's callback records
        /// back into packets. A multi-data load keeps its backup path in m_loadBackUpDataPath until
        /// a later success or revert message uses and clears it, and subscribed tx data that misses
        /// one answer waits in m_pendingSubscribeTxDatas for the next.
        /// </summary>
        private const string m_hostKeystoreFile = "hostAccount.keystore";

        /// <summary>
        /// The backup that the last LoadMoveMultiFile made, kept for LoadSuccess or
        /// ReverMultiUserData.
        /// </summary>
        private string m_loadBackUpDataPath = string.Empty;

        /// <summary>
        /// Subscribed tx data that did not fit in the Send block, handed over first next time.
        /// </summary>
        private List<byte[]> m_pendingSubscribeTxDatas = new List<byte[]>();

        /// <summary>
        /// Each listed message sets handled and returns its result, which is zero when its input
        /// could not be read or there was nothing to answer; any other message returns zero with
        /// handled left as it came.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            IntPtr result = IntPtr.Zero;
            switch ((uint)msg)
            {
                case WM_USER_LOCUS_MSG:
                    result = RecvClientMessage(hwnd, wParam, lParam);
                    break;
                case WM_USER_LOCUS_CREATE_SHARED_MEORY_MSG:
                    {
                        // lParam carries the client's port, and wParam becomes the key that all
                        // later messages are looked up by; a port seen before keeps its blocks and
                        // only gains the new handle, so two windows on one port share them.
                        int port = (int)lParam;
                        m_WindowHandleToPort[wParam] = port;
                        if (m_RecvSharedMemory.ContainsKey(port) == false)
                        {
                            // The names are built from the port, and SharedMemory opens a block
                            // that already exists under a name, so the client has to use these
                            // same names and the size mShareMemorySize.
                            m_RecvSharedMemory.Add(port, new SharedMemory(mShareMemorySize, string.Format("{0}_RecvLocusShadredMemory", port)));
                            m_SendSharedMemory.Add(port, new SharedMemory(mShareMemorySize, string.Format("{0}_SendLocusShadredMemory", port)));
                        }
                        result = new IntPtr(1);
                    }
                    break;
                case WM_USER_LOCUS_SENDTX:
                    {
                        // Null means wParam's window never sent the handshake; the message is
                        // still marked handled and answers zero.
                        string input = ReadRecvMemory(wParam, lParam);
                        if (input == null)
                        {
                            break;
                        }
                        // A client message that PackTxClientMessage turns down with null publishes
                        // nothing and answers zero.
                        byte[] packet = m_GameManager.PackTxClientMessage(input);
                        if (packet == null)
                        {
                            break;
                        }
                        PublishGameData(packet);
                        result = new IntPtr(1);
                    }
                    break;
                case WM_USER_NODESTATE:
                    result = new IntPtr(NodeManager.GetNodeState());
                    break;
                case WM_USER_GAMELIST:
                    {
                        string code = ReadRecvMemory(wParam, lParam);
                        if (code == null)
                        {
                            break;
                        }
                        // An empty code asks for the list with no code filter (null); the result
                        // is the count of JSON bytes written to the Send block.
                        string json = m_GameManager.GetGameListJson(mReqRoomListMax, code.Length > 0 ? code : null);
                        result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(json));
                    }
                    break;
                case WM_USER_LASTERROR:
                    {
                        // SynthLastError gives an ANSI C string; with no error pointer, nothing is
                        // written and the answer is zero.
                        IntPtr error = NodeManager.SynthLastError();
                        if (error != IntPtr.Zero)
                        {
                            result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(Marshal.PtrToStringAnsi(error)));
                        }
                    }
                    break;
                case WM_USER_SUBSCRIBE:
                    result = WriteSubscribeTxDatas(wParam);
                    break;
                case WM_USER_GET_HOST_ACCOUNT:
                    if (m_GameManager.m_HostAccount != null)
                    {
                        result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(m_GameManager.m_HostAccount));
                    }
                    break;
                case WM_USER_GET_HOST_KEYSTORE:
                    // A relative name, so File.Exists and ReadAllBytes resolve it against the
                    // process's current directory; the file's raw bytes are sent with no text
                    // encoding.
                    if (File.Exists(m_hostKeystoreFile))
                    {
                        result = WriteSendMemory(wParam, File.ReadAllBytes(m_hostKeystoreFile));
                    }
                    break;
                case WM_USER_GET_FIRST_START:
                    result = new IntPtr(m_RpcLog.GetFirstNodeStart() ? 1 : 0);
                    break;
                case WM_USER_GET_GAME_PLAY_STATE:
                    result = new IntPtr((int)m_sync_gameplayable_state);
                    break;
                case WM_USER_GET_SECOND_REMAINING_CONFIRM:
                    {
                        // Ticks are 100 ns, so the difference is cut toward zero to whole seconds:
                        // a confirm tick 25,000,000 ticks ahead gives 2, and a past tick gives a
                        // negative count, which is answered as 0. The tick is compared with
                        // DateTime.Now.Ticks, so it has to be a local-time tick count.
                        long remainSeconds = (m_open_account_confirm_tick - DateTime.Now.Ticks) / TimeSpan.TicksPerSecond;
                        result = new IntPtr(remainSeconds > 0 ? remainSeconds : 0);
                    }
                    break;
                case WM_USER_GET_INFINITE_SYNC_STATE:
                    result = new IntPtr((int)m_node_sync_state);
                    break;
                case WM_USER_SET_REPORT_NODE_LOG:
                    // Only lParam 1 agrees; any other value sets disagreement.
                    m_post_log_argeement_state = ((int)lParam == 1) ? EPostLogAgreementState.Argreement : EPostLogAgreementState.Disagree;
                    result = new IntPtr(1);
                    break;
                case WM_USER_GET_CHATMESSAGE:
                    {
                        // The block size is passed as the limit for the JSON; a null answer writes
                        // nothing and returns zero.
                        string json = GetChatMessageToJson(mShareMemorySize);
                        if (json != null)
                        {
                            result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(json));
                        }
                    }
                    break;
                case WM_USER_SEND_CHATMESSAGE:
                    {
                        string input = ReadRecvMemory(wParam, lParam);
                        if (input == null)
                        {
                            break;
                        }
                        // Chat takes the same tag-prefixed publish as game data, but with the chat
                        // type and the chat send call or RPC command; parseGameChat reads these
                        // records back.
                        PublishNodeData("SynthSendGameChat", GameManager.EncodeTxPacket(Encoding.UTF8.GetBytes(input), TagMsgType.chat), NodeManager.SynthSendGameChat);
                        result = new IntPtr(1);
                    }
                    break;
                case WM_USER_SAVE_MULTIDATA:
                    {
                        string input = ReadRecvMemory(wParam, lParam);
                        if (input == null)
                        {
                            break;
                        }
                        bool closed = false;
                        string fileName;
                        // closed is set in time only if SaveMoveMultiData runs the callback before
                        // it returns; the node is restarted only when it was closed.
                        BrisatroSubscribe.instance.SaveMoveMultiData(out fileName, input, () => { CloseNode(); closed = true; });
                        if (closed)
                        {
                            RestartNodeAfterMove();
                        }
                        result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(fileName));
                    }
                    break;
                case WM_USER_LOAD_MULTIDATA:
                    {
                        string input = ReadRecvMemory(wParam, lParam);
                        if (input == null)
                        {
                            break;
                        }
                        bool closed = false;
                        // Each load overwrites the backup path, so only the last load's backup can
                        // be confirmed or reverted; the LoadError value becomes the result.
                        BrisatroSubscribe.LoadError error = BrisatroSubscribe.instance.LoadMoveMultiFile(out m_loadBackUpDataPath, input, () => { CloseNode(); closed = true; });
                        if (closed)
                        {
                            RestartNodeAfterMove();
                        }
                        result = new IntPtr((int)error);
                    }
                    break;
                case WM_USER_SUCCESS_LOAD_MULTIDATA:
                    // With no kept backup (no load yet, or one already confirmed or reverted),
                    // this answers zero.
                    if (m_loadBackUpDataPath.Length > 0)
                    {
                        BrisatroSubscribe.instance.LoadSuccess(m_loadBackUpDataPath);
                        m_loadBackUpDataPath = string.Empty;
                        result = new IntPtr(1);
                    }
                    break;
                case WM_USER_REVERT_LOAD_MULTIDATA:
                    if (m_loadBackUpDataPath.Length > 0)
                    {
                        // Here CloseNode is handed over directly and the node is always restarted
                        // afterwards, unlike a load, which restarts only when its callback ran.
                        BrisatroSubscribe.instance.ReverMultiUserData(m_loadBackUpDataPath, CloseNode);
                        m_loadBackUpDataPath = string.Empty;
                        RestartNodeAfterMove();
                        result = new IntPtr(1);
                    }
                    break;
                case WM_USER_RPC_CALL:
                    {
                        string input = ReadRecvMemory(wParam, lParam);
                        if (input == null)
                        {
                            break;
                        }
                        // The number PostNodeRPC returns is the result; WM_USER_RPC_TAKE later
                        // hands the number in its lParam to TakeNodeRpcResult.
                        result = new IntPtr(NodeManager.PostNodeRPC(input));
                    }
                    break;
                case WM_USER_RPC_TAKE:
                    {
                        // Here lParam is a number and not a byte count of Recv input; a null
                        // result writes nothing and answers zero.
                        string rpcResult = NodeManager.TakeNodeRpcResult((int)lParam);
                        if (rpcResult != null)
                        {
                            result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(rpcResult));
                        }
                    }
                    break;
                case WM_USER_RPC_RESULTS:
                    {
                        byte[] list = NodeManager.GetNodeRpcResultList();
                        if (list != null)
                        {
                            result = WriteSendMemory(wParam, list);
                        }
                    }
                    break;
                case WM_USER_GET_BRISATRO_PUBLISHER:
                    result = WriteSendMemory(wParam, Encoding.UTF8.GetBytes(BrisatroSubscribe.instance.GetSAAccount()));
                    break;
                default:
                    return IntPtr.Zero;
            }

            handled = true;
            return result;
        }

        /// <summary>
        /// The lParam bytes of input in the Recv block of the port that wParam's window created, or
        /// null when that window has no blocks.
        /// </summary>
        private string ReadRecvMemory(IntPtr wParam, IntPtr lParam)
        {
            int port;
            if (m_WindowHandleToPort.TryGetValue(wParam, out port) == false)
            {
                return null;
            }
            // lParam is the input's byte count, which SharedMemory.Read clamps to between 0 and
            // the block size, so a negative count reads an empty string; e.g. lParam 5 decodes the
            // block's first 5 bytes as UTF-8, and no terminator is needed.
            return Encoding.UTF8.GetString(m_RecvSharedMemory[port].Read((int)lParam));
        }

        /// <summary>
        /// Writes the answer to the Send block of wParam's port and returns the length written.
        /// </summary>
        private IntPtr WriteSendMemory(IntPtr wParam, byte[] data)
        {
            int port;
            if (m_WindowHandleToPort.TryGetValue(wParam, out port) == false)
            {
                // An unregistered window gives zero, the same result as an empty answer.
                return IntPtr.Zero;
            }
            // SharedMemory.Write stores at most the block size from the block's start, so the
            // result is the count that fit.
            return new IntPtr(m_SendSharedMemory[port].Write(data));
        }

        /// <summary>
        /// Hands the subscribed tx data to the game, each one as a 4-byte little-endian length and
        /// its bytes, as many as the Send block holds.
        /// </summary>
        private IntPtr WriteSubscribeTxDatas(IntPtr wParam)
        {
            // Checked before fetching, so an unregistered window neither pulls new subscribed data
            // nor drops what is pending.
            if (m_WindowHandleToPort.ContainsKey(wParam) == false)
            {
                return IntPtr.Zero;
            }

            List<byte[]> txDatas;
            BrisatroSubscribe.instance.GetSubscribeTxDatas(out txDatas);
            // New data goes behind the leftovers of earlier calls, keeping their order.
            m_pendingSubscribeTxDatas.AddRange(txDatas);

            MemoryStream stream = new MemoryStream();
            int count = 0;
            // Entries are taken in order until the first one that does not fit with its 4-byte
            // length, so the answer never exceeds the block and Write cuts no entry; e.g. with a
            // 1024-byte block and entries of 600 and 500 bytes, the first uses 604 bytes and the
            // second (604 + 504 = 1108) waits for the next call.
            while (count < m_pendingSubscribeTxDatas.Count && stream.Length + 4 + m_pendingSubscribeTxDatas[count].Length <= mShareMemorySize)
            {
                stream.Write(BitConverter.GetBytes(m_pendingSubscribeTxDatas[count].Length));
                stream.Write(m_pendingSubscribeTxDatas[count]);
                count++;
            }
            // Only the written entries are dropped; with nothing pending, the answer is an empty
            // write with result zero.
            m_pendingSubscribeTxDatas.RemoveRange(0, count);

            return WriteSendMemory(wParam, stream.ToArray());
        }

        /// <summary>
        /// Starts the node again after a move call closed it; a node thread that would not stop
        /// closes the window instead, as closing does.
        /// </summary>
        private void RestartNodeAfterMove()
        {
            if (this.nodeThreadExitStaus == NodeThreadExitStaus.JoinFailed)
            {
                DelayClose(1000);
                return;
            }

            NodeStart();
        }

        private void PublishGameData(byte[] packet)
        {
            PublishNodeData("SynthSendGameData", packet, NodeManager.SynthSendGameData);
        }

        /// <summary>
        /// Publishes the tag's bytes and the packet through the node library's send call, or in RPC
        /// mode through the game-chain command of that name with the bytes in base64.
        /// </summary>
        private void PublishNodeData(string rpcCmd, byte[] packet, Func<IntPtr, int, IntPtr> send)
        {
            // The tag is read from the text box at each publish, and RemoveTag reads it again when
            // a record comes back, so a tag changed in between stays on records; e.g. tag "ABC"
            // and a 10-byte packet give 13 bytes, with "ABC" first.
            byte[] tag = Encoding.UTF8.GetBytes(textBox_TagName.Text);
            byte[] data = new byte[tag.Length + packet.Length];
            tag.CopyTo(data, 0);
            packet.CopyTo(data, tag.Length);

            // In RPC mode the send delegate is not called; the whole tagged data goes as base64
            // under the command name.
            if (NodeManager.RPC_MODE == true)
            {
                NodeManager.PostGameChainRPC(rpcCmd, Convert.ToBase64String(data), null, false);
                return;
            }

            // The unmanaged copy is freed right after send returns, so send must be done with the
            // bytes by then; its return value is not used.
            IntPtr ptr = GetIntPtr(data);
            send(ptr, data.Length);
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// The packet of a record's data: the data without the tag in front, when it has it.
        /// </summary>
        private byte[] RemoveTag(byte[] txData)
        {
            byte[] tag = Encoding.UTF8.GetBytes(textBox_TagName.Text);
            // Data that does not start with the current tag is passed on unchanged; e.g. tag "ABC"
            // and data "ABCxyz" give "xyz".
            if (txData.AsSpan().StartsWith(tag))
            {
                return txData[tag.Length..];
            }
            return txData;
        }

        void SendTx_TagCommand()
        {
            string command = textBox_TagCommand.Text;
            // An empty command publishes nothing and leaves the box as it is; the box is cleared
            // only after a publish.
            if (command.Length == 0)
            {
                return;
            }

            PublishGameData(GameManager.EncodeTxPacket(Encoding.UTF8.GetBytes(command)));
            textBox_TagCommand.Text = "";
        }

        public void post_subcribe_message()
        {
            // Published with the subscribe type; the launcher's own copy comes back through
            // parseGameTag, which shows its text.
            PublishGameData(GameManager.EncodeTxPacket(CreateSubscribeMessage(BrisatroSubscribe.instance.GetSAAccount()), TagMsgType.subscribe));
        }

        bool parseGameTag(IntPtr ptr, int len)
        {
            // The buffer holds callback records back to back; ReadSubscirbeTxData returns how many
            // bytes each one took, and the loop ends once the offset reaches len.
            LocusSubscribeDataStream stream = new LocusSubscribeDataStream();
            List<byte[]> listTx = new List<byte[]>();
            int offset = 0;
            while (offset < len)
            {
                LocusSubscribeCallBackData data;
                offset += stream.ReadSubscirbeTxData(out data, IntPtr.Add(ptr, offset));
                printDebugSubscirbeCallBackData(data);

                // Every record joins the batch, whether or not it had the tag and whatever its
                // packet type.
                byte[] tx = RemoveTag(data.txData);
                listTx.Add(tx);

                // RecvNodeMessage leaves out the self loopback of a subscribe message.
                byte[] packet = GameManager.DecodeTxPacket(tx);
                if (packet != null && packet.Length >= 1 && packet[0] == TagMsgType.subscribe)
                {
                    // The subscribe text is the packet after its type byte; an empty text adds no
                    // line.
                    string subscribeMsg = GetSubScribeMessage(packet[1..]);
                    if (subscribeMsg.Length > 0)
                    {
                        textBox_RecvTag.AppendText(subscribeMsg + "\r\n");
                    }
                }
            }

            // The batch goes to RecvNodeMessage once, after all records, so its lines follow the
            // subscribe lines from the same buffer; the method returns true when at least one
            // record was read, whatever its type.
            foreach (string msg in m_GameManager.RecvNodeMessage(listTx))
            {
                textBox_RecvTag.AppendText(msg + "\r\n");
            }

            return listTx.Count > 0;
        }

        bool parseGameChat(IntPtr ptr, int len)
        {
            // Records are read with ReadSubscirbeMsg, not with the ReadSubscirbeTxData reader that
            // parseGameTag uses.
            LocusSubscribeDataStream stream = new LocusSubscribeDataStream();
            bool received = false;
            int offset = 0;
            while (offset < len)
            {
                LocusSubscribeCallBackData data;
                offset += stream.ReadSubscirbeMsg(out data, IntPtr.Add(ptr, offset));
                printDebugSubscirbeCallBackData(data);

                // Only packets of the chat type become messages, and the text is the UTF-8 bytes
                // after the type byte; e.g. the chat type byte followed by 'h','i' adds "hi".
                byte[] packet = GameManager.DecodeTxPacket(RemoveTag(data.txData));
                if (packet != null && packet.Length >= 1 && packet[0] == TagMsgType.chat)
                {
                    mListChatMessage.Add(Encoding.UTF8.GetString(packet, 1, packet.Length - 1));
                    received = true;
                }
            }

            // True only when a chat message was added, unlike parseGameTag, which returns true for
            // any record.
            return received;
        }
    }
}
