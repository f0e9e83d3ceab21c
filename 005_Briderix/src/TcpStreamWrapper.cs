/*
 * Stream wrapper over a TcpBase connection that closes the whole TcpBase at end of stream or on
 * most errors. Read returns 0 once the socket is gone, and on a timeout it keeps the connection
 * open, resetting blocking mode before rethrowing. Write closes on any failure and rethrows.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Briderix.Sockets;

internal class TcpStreamWrapper : WrappedStream
{
	private readonly TcpBase Socket;

	internal TcpStreamWrapper(TcpBase tcpSocket, Stream innerStream)
		: base(innerStream)
	{
		Socket = tcpSocket;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (Socket.Socket == null)
			return 0;

		try
		{
			int size = innerStream.Read(buffer, offset, count);
			// Zero bytes means the peer ended the stream; the connection is closed and 0 is still
			// returned.
			if (size == 0)
				Close();
			return size;
		}
		catch (Exception e)
		{
			if (e.InnerException is SocketException)
			{
				SocketException se = e.InnerException as SocketException;
				if (se.ErrorCode == 10060 || se.SocketErrorCode == SocketError.WouldBlock) // Connection timed out (WouldBlock under Mono)
				{
					// Blocking is switched off and back on, and the connection is left open, so
					// the caller can read again after the timeout is rethrown.
					Socket.Socket.Blocking = false;
					Socket.Socket.Blocking = true;
				}
				else if (se.ErrorCode == 10004) // Connection is closed
					return 0;
				else
					Close();
			}
			else
				Close();
			throw;
		}
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		try
		{
			innerStream.Write(buffer, offset, count);
		}
		catch (Exception)
		{
			Close();
			throw;
		}
	}

	public override void Close()
	{
		Socket.Close();
	}
}
