/*
 * Designer-editable proxy settings (type, credentials and proxy endpoint), shown as an expandable
 * node in a property grid through ExpandableObjectConverter.
 */
using System;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;

namespace Briderix.Sockets
{
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class Proxy
    {

        #region Constructors

        /// <summary>
        /// Defaults match the DefaultValue attributes: type None, empty username and password, and
        /// a new endpoint, so no property starts out null. System.Net is not imported here, so
        /// IPEndPoint resolves to a type in reach of this namespace.
        /// </summary>
        public Proxy()
        {
            this.Type = ProxyType.None;
            this.Password = this.Username = System.String.Empty;
            this.RemoteEndPoint = new IPEndPoint();
        }

        #endregion


        #region Properties
        /// <summary>
        /// Content serialization makes the designer write the endpoint's own properties instead of
        /// replacing the object.
        /// </summary>
        [Description("IPEndPoint of the server proxy to connect to."),
         DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public IPEndPoint RemoteEndPoint { get; set; }

        [Description("The password to send to the server proxy. Not used for Socks4."), DefaultValue("")]
        public string Password { get; set; }

        [Description("The type of server proxy desired."), DefaultValue(ProxyType.None)]
        public ProxyType Type { get; set; }

        [Description("The username to send to the server proxy."), DefaultValue("")]
        public string Username { get; set; }

        #endregion
    }
}
