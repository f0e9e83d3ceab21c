/*
 * Carries the echo results delivered to handlers of Ping's Echo event.
 */
using System;

namespace Briderix.Sockets
{

public class EchoEventArgs : EventArgs
{
    public readonly Echo[] Echoes;

    internal EchoEventArgs(Echo[] echoes)
    {
        this.Echoes = echoes;
    }
}
}
