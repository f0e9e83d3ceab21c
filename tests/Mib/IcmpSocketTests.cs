using System.Net;
using System.Text;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Mib
{
    public class IcmpSocketTests
    {
        [Fact]
        public void RawEchoFromLoopback()
        {
            // Bound to an address of its own, the raw socket sees no ICMP that other tests' UDP
            // sends draw to 127.0.0.1 (port unreachable).
            IcmpSocket socket = new IcmpSocket(IPAddress.Parse("127.0.5.5"), Ping.Type.Raw);
            byte[] data = Encoding.ASCII.GetBytes("echo data");
            EchoResult[] echoes = socket.GetEchoes(IPAddress.Loopback, data, 64, 2000, false);
            EchoResult echo = Assert.Single(echoes);
            Assert.Equal(Ping.Status.Success, echo.Status);
            Assert.Equal(IPAddress.Loopback, echo.Address);
            Assert.Equal(data, echo.Data);
            Assert.Equal(1200, Assert.Single(socket.GetEchoes(IPAddress.Loopback, new byte[1200], 64, 2000, false)).Data.Length);

            // A broadcast echo collects replies until the receive times out.
            echoes = socket.GetEchoes(IPAddress.Loopback, data, 64, 300, true);
            Assert.Equal(Ping.Status.Success, Assert.Single(echoes).Status);
        }
    }
}
