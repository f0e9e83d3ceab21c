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
            IcmpSocket socket = new IcmpSocket(IPAddress.Loopback, Ping.Type.Raw);
            byte[] data = Encoding.ASCII.GetBytes("echo data");
            EchoResult[] echoes = socket.GetEchoes(IPAddress.Loopback, data, 64, 2000, false);
            EchoResult echo = Assert.Single(echoes);
            Assert.Equal(Ping.Status.Success, echo.Status);
            Assert.Equal(IPAddress.Loopback, echo.Address);
            Assert.Equal(data, echo.Data);

            // A broadcast echo collects replies until the receive times out.
            echoes = socket.GetEchoes(IPAddress.Loopback, data, 64, 300, true);
            Assert.NotEmpty(echoes);
            Assert.All(echoes, e => Assert.Equal(Ping.Status.Success, e.Status));
        }
    }
}
