using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class TcpTests
    {
        [Fact]
        public void ConnectWriteRead()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            Task server = Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    byte[] b = new byte[100];
                    int n = s.Read(b, 0, b.Length);
                    s.Write(b, 0, n);
                }
            });
            using (Tcp tcp = new Tcp())
            {
                tcp.Connect(new TcpSession(new Briderix.Sockets.IPEndPoint("127.0.0.1", port)));
                tcp.Write("hello\r\n");
                Data d = tcp.ReadToDelimiter("\r\n");
                Assert.Equal("hello\r\n", d.ToString());
            }
            server.Wait();
            listener.Stop();
        }
    }
}
