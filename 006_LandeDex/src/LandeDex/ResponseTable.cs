using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LandeDex
{
    /// <summary>
    /// Hands each reply to the thread waiting for its request id.
    /// </summary>
    internal class ResponseTable
    {
        #region fields

        internal int Timeout;
        private object syncRoot = new object();
        private ConcurrentDictionary<uint, ResponsePacket>
         packets = new ConcurrentDictionary<uint, ResponsePacket>();
        private AutoResetEvent packetArrived = new AutoResetEvent(false);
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
            // A second packet arriving with an id that is already stored is dropped.
            this.packets.GetOrAdd(packet.requestId, packet);
            this.packetArrived.Set();
        }

        public ResponsePacket Remove(uint id)
        {
            do
            {
                ResponsePacket pkt;
                if (this.packets.TryRemove(id, out pkt))
                {
                    // AutoResetEvent wakes only one waiter, so the signal is passed on to other
                    // threads whose packet may already be stored.
                    this.packetArrived.Set();
                    return pkt;
                }

            } while (this.packetArrived.WaitOne(this.Timeout));
            // The wait restarts on every signal, so with steady traffic for other ids a call can
            // wait far longer than timeout milliseconds.
            throw new IOException("A timeout occurred.", new SocketException(10060));
        }
        #endregion methods
    } 
}
