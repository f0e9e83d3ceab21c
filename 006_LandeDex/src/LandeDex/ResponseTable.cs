/*
 * Hands replies from a receiving thread to callers waiting on request ids. Add stores a packet and
 * wakes every waiter. Remove blocks until the packet with its id is present, or until a wait of
 * Timeout milliseconds passes with no wake-up, and then throws IOException. The dictionary and the
 * monitor on syncRoot together make this safe to call from several threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LandeDex
{
    internal class ResponseTable
    {
        #region fields

        /// <summary>
        /// Milliseconds per wait in Remove, passed to Monitor.Wait, where Timeout.Infinite (-1)
        /// waits without limit. Each wake-up restarts the wait, so a caller may block longer than
        /// Timeout overall.
        /// </summary>
        internal int Timeout;
        private object syncRoot = new object();
        private ConcurrentDictionary<uint, ResponsePacket>
         packets = new ConcurrentDictionary<uint, ResponsePacket>();
        #endregion fields        

        #region ctor

        public ResponseTable()
        {
        }
        #endregion ctor

        #region properties

        public int Count
        {
            get
            {
                return this.packets.Count;
            }
        }
        #endregion properties

        #region methods

        public void Add(ResponsePacket packet)
        {
            // If a packet with the same id is already stored, GetOrAdd keeps the first one and
            // drops this one.
            this.packets.GetOrAdd(packet.requestId, packet);
            // The pulse is taken under the lock, so it cannot slip in between Remove's failed
            // lookup and its Wait. Remove holds the lock across both and releases it only inside
            // Wait.
            lock (this.syncRoot)
            {
                // Every waiter wakes and looks for its own id.
                Monitor.PulseAll(this.syncRoot);
            }
        }

        public ResponsePacket Remove(uint id)
        {
            lock (this.syncRoot)
            {
                // Monitor.Wait releases the lock and returns false when Timeout passes without a
                // pulse, which ends the loop. Each pulse triggers a fresh lookup for this id.
                do
                {
                    ResponsePacket pkt;
                    if (this.packets.TryRemove(id, out pkt))
                    {
                        return pkt;
                    }

                } while (Monitor.Wait(this.syncRoot, this.Timeout));
            }
            throw new IOException("A timeout occurred.", new SocketException(10060));
        }
        #endregion methods
    } 
}
