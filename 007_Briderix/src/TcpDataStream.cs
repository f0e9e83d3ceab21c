/*
 * Wraps the socket stream of a TcpBase so that end-of-stream and most I/O errors close the owning
 * connection. Close also goes to TcpBase, so closing this stream closes the connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Briderix.Telnet;

internal class TcpDataStream : StreamWrapper
{
	public override int Read( byte[] buffer , int offset , int count )
	{
		if( m_TcpBase.Socket == null )
			return 0;
		try
		{
			int c = innerStream.Read( buffer , offset , count );
			if( c == 0 )
				Close();
			return c;
		}
		catch( Exception e )
		{
			// The Winsock timeout code 10060 toggles Blocking and rethrows without closing. The
			// interrupted-call code 10004 is reported as end of data, and any other failure closes
			// the connection first.
			if( e.InnerException is SocketException )
			{
				SocketException se = e.InnerException as SocketException;
				if( se.ErrorCode == 10060 )
				{
					m_TcpBase.Socket.Blocking = false;
					m_TcpBase.Socket.Blocking = true;
				}
				else if( se.ErrorCode == 10004 )
				{
					return 0;
				}
				else
					Close();
			}
			else
				Close();
			throw;
		}
	}

	public override void Write( byte[] buffer , int offset , int count )
	{
		try
		{
			innerStream.Write( buffer , offset , count );
		}
		catch( Exception )
		{
			Close();
			throw;
		}
	}

	public override void Close()
	{
		m_TcpBase.Close();
	}

	internal TcpDataStream( TcpBase TcpBase , Stream Stream ) : base( Stream )
	{
		m_TcpBase = TcpBase;
	}

	private readonly TcpBase m_TcpBase;
}
