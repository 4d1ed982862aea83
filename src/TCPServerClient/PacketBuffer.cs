/*
 * First-in first-out queue of byte-array packets in which every access locks the list: producers
 * add copies and consumers take the oldest.
 */
using System;
using System.Collections.Generic;

namespace TCPServerClient
{
    public class PacketBuffer
    {
        private List<byte[]> _packets = new List<byte[]>();

        public PacketBuffer()
        {

        }

        public bool HasPackets
        {
            get
            {
                lock (_packets)
                {
                    return _packets.Count > 0;
                }
            }
        }

        /// <summary>
        /// Stores a copy of the first size bytes, so later changes to the caller's array do not
        /// alter the queued packet; a negative size means the whole array.
        /// </summary>
        public void AddPacket(byte[] array, int size = -1)
        {
            if (size < 0) size = array.Length;
            if (size > array.Length) throw new Exception("サイズがバイト配列のサイズを超えています。");

            byte[] tmp = new byte[size];
            Array.Copy(array, tmp, size);
            lock (_packets)
            {
                _packets.Add(tmp);
            }
        }
        /// <summary>
        /// With wait, loops re-checking the count until a packet is present, then removes and
        /// returns the oldest; without wait, an empty queue gives null.
        /// </summary>
        public byte[] GetPacket(bool wait = true)
        {
            if (wait)
            {
                while (true)
                {
                    lock (_packets)
                    {
                        if (_packets.Count > 0) break;
                    }
                }
            }
            byte[] ret = null;
            lock (_packets)
            {
                if (_packets.Count > 0)
                {
                    ret = _packets[0];
                    _packets.RemoveAt(0);
                }
            }
            return ret;
        }
    }
}
