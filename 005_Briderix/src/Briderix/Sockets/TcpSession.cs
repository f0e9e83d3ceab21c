using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

#if NET3
using System.Net.Security;
#else
using System.Security;
using System.Security.Cryptography;
#endif

namespace Briderix.Sockets
{
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class TcpSession : Session
	{
		public TcpSession()
		{
			Proxy = new Proxy();
			Security = new ClientSecurity();
			ConnectTimeout = -1;
		}

		public TcpSession(IPEndPoint remoteEP)
			: base(remoteEP)
		{
			Proxy = new Proxy();
			Security = new ClientSecurity();
			ConnectTimeout = -1;
		}

		[Description("Specifies the client-side SSL options.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ClientSecurity Security { get; set; }

		[Description("Defines the optional server proxy configuration.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Category("Design")]
		public Proxy Proxy { get; set; }

		[Description("The connect timeout in milliseconds.")]
		[DefaultValue(-1)]
		public int ConnectTimeout { get; set; }
	}
}
