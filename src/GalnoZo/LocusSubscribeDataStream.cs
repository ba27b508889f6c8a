/*
 * Reads the node's callback records out of unmanaged memory, and polls the node library for them.
 * A record is a type byte, the account (AddrStringSize ASCII bytes, NUL-padded), the height
 * (TxHeightSize bytes, little-endian), the tx hash (DigestSize bytes), the data length (4 bytes,
 * little-endian) and then the data; records follow one another with no gap.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using midaRia;

namespace GalnoZo
{
    public partial class LocusSubscribeDataStream
    {
        /// <summary>
        /// Reads one record at ptr and returns the number of bytes it takes up.
        /// </summary>
        public int ReadSubscirbeTxData(out LocusSubscribeCallBackData outData, IntPtr ptr)
        {
            outData = new LocusSubscribeCallBackData();
            int offset = 0;

            outData.cbtType = Marshal.ReadByte(ptr, offset);
            offset += 1;

            byte[] account = new byte[JalveDor.Types.AddrStringSize];
            Marshal.Copy(IntPtr.Add(ptr, offset), account, 0, account.Length);
            outData.account = System.Text.Encoding.ASCII.GetString(account).TrimEnd('\0');
            offset += JalveDor.Types.AddrStringSize;

            outData.height = Marshal.ReadInt32(ptr, offset);
            offset += JalveDor.Types.TxHeightSize;

            outData.txHash = new byte[JalveDor.Types.DigestSize];
            Marshal.Copy(IntPtr.Add(ptr, offset), outData.txHash, 0, outData.txHash.Length);
            offset += JalveDor.Types.DigestSize;

            int dataLength = Marshal.ReadInt32(ptr, offset);
            offset += 4;

            outData.txData = new byte[dataLength];
            Marshal.Copy(IntPtr.Add(ptr, offset), outData.txData, 0, dataLength);
            offset += dataLength;

            return offset;
        }
    };

    public partial class LocusDllSubscribeContext
    {
        private const int m_pollBufferSize = 65536;

        public void PollSubscribeTxData()
        {
            poll(NodeManager.SynthGetGameData, m_pollCalBackTxData);
        }

        public void PollSubsribeMsg()
        {
            poll(NodeManager.SynthGetGameChat, m_pollCalBackMsgData);
        }

        /// <summary>
        /// Asks the node library for its records and queues each one.
        /// </summary>
        private void poll(Func<IntPtr, int, int> getRecords, Queue<LocusSubscribeCallBackData> queue)
        {
            IntPtr buffer = Marshal.AllocHGlobal(m_pollBufferSize);
            int length = getRecords(buffer, m_pollBufferSize);
            int offset = 0;
            while (offset < length)
            {
                LocusSubscribeCallBackData data;
                offset += m_subscribeStream.ReadSubscirbeTxData(out data, IntPtr.Add(buffer, offset));
                queue.Enqueue(data);
            }
            Marshal.FreeHGlobal(buffer);
        }
    };
}
