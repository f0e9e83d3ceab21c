/*
 * Handler signature for ComponentBase.UserState, taking the sender and UserStateEventArgs.
 */
using Briderix.Common;

namespace Briderix.Common
{ 
	public delegate void UserStateEventHandler(object sender, UserStateEventArgs e);
}
