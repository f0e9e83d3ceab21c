/*
 * Callback signature carrying the sending connection, received data, any exception and caller
 * state.
 */
using System;

namespace Briderix.Telnet
{
    public delegate void TcpAsyncCallback(TcpBase sender, Data data, Exception ex, object state);
}
