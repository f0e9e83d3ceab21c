namespace Briderix.Telnet
{
	using System;
	using System.Text;
	using System.IO;
	using System.Threading;
	using System.ComponentModel;
	using Briderix.Sockets;

	[Description( "The Rexec Component integrates event handling, Stream support, and a concise object model for on-line communications" ),
	ToolboxItem( true ) , LicenseProvider( typeof( LicenseProvider ) )]
	public class Rexec : TcpBase
	{
		public const int DefaultPort = 512;
		public Rexec() : this( null ) { }

		public Rexec( System.ComponentModel.IContainer container )
		{
			if( container != null )
				container.Add( this );
		}

		/// <summary>
		/// Uses port 512, and the proxy and timeout stay at their TcpSession defaults.
		/// </summary>
		public void Connect( string hostNameOrAddress )
		{
			Connect( new TcpSession( new IPEndPoint( hostNameOrAddress , DefaultPort ) ) );
		}

		public void Execute( string username , string password , string command )
		{
			// There are four zero bytes: one leading, and one ending each of username, password
			// and command, which take their encoded bytes. Example: u, p, ls gives 8 bytes:
			// 00 u 00 p 00 l s 00.
			byte[] userBytes = Encoding.GetBytes( username );
			byte[] passwordBytes = Encoding.GetBytes( password );
			byte[] commandBytes = Encoding.GetBytes( command );
			byte[] buffer = new byte[ 4 + userBytes.Length + passwordBytes.Length + commandBytes.Length ];
			int j = 0;
			buffer[j++] = 0;

			System.Array.Copy( userBytes , 0 , buffer , j , userBytes.Length );
			j += userBytes.Length;
			buffer[j++] = 0;

			System.Array.Copy( passwordBytes , 0 , buffer , j , passwordBytes.Length );
			j += passwordBytes.Length;
			buffer[j++] = 0;

			System.Array.Copy( commandBytes , 0 , buffer , j , commandBytes.Length );
			j += commandBytes.Length;
			buffer[j++] = 0;
			Write( buffer );

			// One reply byte is read into the request buffer. A value of 1 means the rest of the
			// stream is error text, which is thrown as an IOException. End of stream also throws,
			// and any other value returns normally.
			if( GetStream().Read( buffer , 0 , 1 ) == 0 )
				throw new IOException( "Connection dropped by server with no error code" );
			else if( buffer[0] == 1 )
				throw new IOException( ReadToEnd().ToString() );
		}

		/// <summary>
		/// Runs worker on the thread pool through ExecuteInvocation, which calls OnInvocation; state
		/// is passed as the worker's single argument.
		/// </summary>
		public void Start( WaitCallback worker , object state )
		{
			ThreadPool.QueueUserWorkItem( new WaitCallback( ExecuteInvocation ) , new ComponentBase.PendingInvocation( worker , new object[] { state } ) );
		}
		internal override void OnInvocation( ComponentBase.PendingInvocation t )
		{
			( t.Target as WaitCallback ).Invoke( t.Arguments[0] );
		}
	}
}
