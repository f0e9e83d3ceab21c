/*
 * Subclasses Socket so a UDP datagram socket needs only an address family, such as InterNetwork or
 * InterNetworkV6.
 */
using System.Net.Sockets;

namespace QuateTec {
  public class UdpSocket : Socket {
    public UdpSocket(AddressFamily addressFamily) :
    base(addressFamily, SocketType.Dgram, ProtocolType.Udp) {

    }
  }
}
