/*
 * Tests of the code that calls the native libraries (test_lclib.dll and lcnode.dll, here the
 * stand-ins from stubs/native): hex conversion, the game data and chat loopback read back as
 * callback records through the DLL subscribe polls, and the RPC-ready latch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using GalnoZo;
using GalnoZo.JalveDor;
using midaRia;
using Xunit;

namespace JalveDor.Tests
{
    public class NativeTests
    {
        static void Send(Func<IntPtr, int, IntPtr> send, byte[] data)
        {
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, ptr, data.Length);
                send(ptr, data.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        [Fact]
        public void ConvertDataToHexGivesTheUtf8BytesOfTheText()
        {
            string text = "h\u00e9llo \"q\"\\\n\t\u0001<&>'+ \U0001F600 \ud55c";
            Assert.Equal(Encoding.UTF8.GetBytes(text), LocusLibrary.ConvertDataToHex(text));
            Assert.Null(LocusLibrary.ConvertDataToHex(null));
            Assert.Equal(new byte[] { 0xAB }, LocusLibrary.HexToByte("abc"));
        }

        [Fact]
        public void SentGameDataAndChatComeBackOnceAsCallbackRecords()
        {
            var context = new LocusDllSubscribeContext();
            byte[] first = { 0, 1, 0xFF, 0x80, 7 };
            byte[] second = Encoding.UTF8.GetBytes("second record");
            byte[] chat = Encoding.UTF8.GetBytes("\uc548\ub155 chat");
            Send(NodeManager.SynthSendGameData, first);
            Send(NodeManager.SynthSendGameData, second);
            Send(NodeManager.SynthSendGameChat, chat);

            context.PollSubscribeTxData();
            context.GetPollSubscribeTxData(out List<LocusSubscribeCallBackData> data);
            Assert.Equal(2, data.Count);
            Assert.Equal(SubscribeCallBackType.CBT_GameData, data[0].cbtType);
            Assert.Equal(first, data[0].txData);
            Assert.Equal(second, data[1].txData);
            // The account is shorter than its NUL-padded field and the height takes three bytes.
            Assert.Matches("^[1-9A-HJ-NP-Za-km-z]+$", data[0].account);
            Assert.True(data[0].height > ushort.MaxValue);

            context.PollSubsribeMsg();
            context.GetPollSubscirbeMsg(out List<LocusSubscribeCallBackData> msgs);
            Assert.Single(msgs);
            Assert.Equal(SubscribeCallBackType.CBT_GameChat, msgs[0].cbtType);
            Assert.Equal(chat, msgs[0].txData);

            context.PollSubscribeTxData();
            context.PollSubsribeMsg();
            context.GetPollSubscribeTxData(out data);
            context.GetPollSubscirbeMsg(out msgs);
            Assert.Empty(data);
            Assert.Empty(msgs);
        }

        [Fact]
        public void CheckRpcReadyTurnsTrueOnceTheUpdateCountPassesTenAndStaysTrue()
        {
            // The stand-in's GetUpdateCount counts one update per call, whoever called it before.
            bool saved = NodeManager.RPC_READY;
            NodeManager.RPC_READY = false;
            int count = NodeManager.GetUpdateCount();
            var seen = new List<bool>();
            var expected = new List<bool>();
            for (int i = 1; i <= 12; i++)
            {
                seen.Add(NodeManager.CheckRpcReady());
                expected.Add(count + i > 10);
            }
            NodeManager.RPC_READY = saved;
            Assert.Equal(expected, seen);
        }
    }
}
