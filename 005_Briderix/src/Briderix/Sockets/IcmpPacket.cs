using System.Net.Sockets;

namespace Briderix.Sockets
{
	internal class IcmpPacket
	{
		private const byte ICMP_ECHOV4 = 8;
		private const byte ICMP_ECHOV6 = 128;
		private const byte ICMP_CODE = 0;

		private byte[] Data;
		internal byte[] Sequence = new byte[2];
		
		/// <summary>
		/// This counter is shared by all packets. Each Encode takes the next value and writes it
		/// high byte first into bytes 6 and 7.
		/// </summary>
		private static short s_Sequence = 1;

		public IcmpPacket(byte[] data)
		{
			this.Data = data;
		}

		public  byte[] Encode(AddressFamily addressFamily)
		{
			byte[] icmpPacket = new byte[8 + Data.Length];

			// control messages

			if(addressFamily == AddressFamily.InterNetwork)
			{
				icmpPacket[0] = ICMP_ECHOV4; // Echo Request
			}
			else
			{
				icmpPacket[0] = ICMP_ECHOV6; // Echo Request
			}
			// Code and checksum are zero while the sum is taken.
			icmpPacket[2] = icmpPacket[3] = icmpPacket[1] = ICMP_CODE; // Combined with checksum

			// identifier (must not be zero)
			icmpPacket[4] = 0;
			icmpPacket[5] = 1;

			// sequence
			icmpPacket[6] = Sequence[0] = (byte)((s_Sequence & 0xff00) >> 8);				
			icmpPacket[7] = Sequence[1] = (byte)((s_Sequence++ ) & 0x00ff);

			for(int i=8;i<Data.Length+8;i++)
			{
				icmpPacket[i] = Data[i-8];
			}  

			// Even bytes are added as low bytes and odd bytes as high bytes, which gives a sum of
			// 16-bit words.
			uint checksum = 0;

			for(uint i=0; i< icmpPacket.Length;i=i+2)
			{
				checksum += icmpPacket[i];
			}

			for(uint i=1; i < icmpPacket.Length;i=i+2)
			{
				checksum += ((uint)icmpPacket[i]) << 8;
			}

			// 2<<15 is 65536, so this folds the carry back in before complementing. For example,
			// 0x10002 becomes 0x0003.
			checksum = ~((checksum + (checksum / (uint)(2<<15))) % (uint)(2<<15));

			// The low byte goes to byte 2 and the high byte to byte 3.
			icmpPacket[2] = (byte)(checksum %256);
			icmpPacket[3] = (byte)(checksum / 256);

			return icmpPacket;
		}
	}
}
