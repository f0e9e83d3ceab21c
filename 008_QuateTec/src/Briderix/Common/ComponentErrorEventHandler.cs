/*
 * Handler signature for ComponentBase.Error, taking the sender and ComponentErrorEventArgs.
 */
using Briderix.Common;

namespace Briderix.Common
{ 
	public delegate void ComponentErrorEventHandler(object sender, ComponentErrorEventArgs e);
}
