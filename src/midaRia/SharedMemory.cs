/*
 * A named Windows shared-memory block of a fixed size, through which the launcher and a game
 * client pass the input and answer of a window message: Read takes bytes from the start of the
 * block, Write puts bytes there.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace midaRia
{
    public class SharedMemory
    {
        private MemoryMappedFile m_mappedFile;
        private MemoryMappedViewAccessor m_accessor;
        private int m_size;

        public SharedMemory(int size, string name)
        {
            m_size = size;
            m_mappedFile = MemoryMappedFile.CreateOrOpen(name, size);
            m_accessor = m_mappedFile.CreateViewAccessor(0, size);
        }

        /// <summary>
        /// Returns the first length bytes of the block, at most the block's size.
        /// </summary>
        public byte[] Read(int length)
        {
            byte[] buffer = new byte[Math.Clamp(length, 0, m_size)];
            m_accessor.ReadArray(0, buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Writes data at the start of the block and returns how many bytes fit.
        /// </summary>
        public int Write(byte[] data)
        {
            int length = Math.Min(data.Length, m_size);
            m_accessor.WriteArray(0, data, 0, length);
            return length;
        }
    }
}
