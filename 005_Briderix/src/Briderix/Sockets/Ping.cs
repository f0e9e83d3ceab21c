using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Briderix.Sockets
{
/// <summary>
/// Component that runs echo work on a pool thread and raises Echo with the results gathered there.
/// </summary>
[ToolboxItem(true)]
[LicenseProvider(typeof(LicenseProvider))]
public class Ping : ComponentBase
{
    public enum Status
    {
        Success = 0,
        /// <summary>
        /// Values from 11001 upward line up with the IP Helper IP_STATUS codes, so replies from
        /// IcmpSendEcho cast straight into this enum.
        /// </summary>
        BufferTooSmall = 11001,
        NetworkUnreachable = 11002,
        HostUnreachable = 11003,
        ProtocolUnreachable = 11004,
        PortUnreachable = 11005,
        NoResources = 11006,
        BadIpOption = 11007,
        HardwareError = 11008,
        PacketTooBig = 11009,
        RequestTimedOut = 11010,
        BadRequest = 11011,
        BadRoute = 11012,
        TtlExpiredTransit = 11013,
        TtlExpiredReassembly = 11014,
        ParameterProblem = 11015,
        SourceQuench = 11016,
        OptionTooBig = 11017,
        BadDestination = 11018,
        Prohibited = 11019,
        GeneralFailure = 11050,
    }


    // Network stack to use to send data
    public enum Type
    {
        // Use the IP Helper API.
        System,

        // Use a raw socket and build the ICMP packet directly.
        Raw,
    }

    // Raised when encountering echo 
    private EventHandler<EchoEventArgs> onEcho;


    /// <summary>
    /// A non-null container takes ownership, so the component is disposed with it.
    /// </summary>
    public Ping(System.ComponentModel.IContainer container)
    {
        if (container != null)
        {
            container.Add(this);
        }
    }


    public Ping()
        : this(null)
    {
    }


    public void Start(PingThreadStart worker, object state)
    {
        // IPAddress.Any makes the socket IPv4, and System means the IP Helper path is used.
        Start(worker, IPAddress.Any, Type.System, state);
    }


    public void Start(PingThreadStart worker, IPAddress localAddress, Type type, object state)
    {
        // Arguments are passed positionally, as address, type, state. HandleWorker reads them by
        // index, so the order must not change.
        ThreadPool.QueueUserWorkItem(ExecuteInvocation, new PendingInvocation(worker, new object[] { localAddress, type, state }));
    }


    /// <summary>
    /// A new PingSlave is built on the pool thread for each call. With the Raw type, each call
    /// opens and binds its own raw socket.
    /// </summary>
    internal override void OnInvocation(PendingInvocation e)
    {
        (e.Target as PingThreadStart)(new PingSlave(e.Arguments[0] as IPAddress, (Type)e.Arguments[1]), e.Arguments[2]);
    }


    /// <summary>
    /// Raises the Echo event with the specified echoes.
    /// </summary>
    /// <param name="echoes">Used array of ICMP messages</param>
    public void Marshal(Briderix.Sockets.Echo[] echoes)
    {
        // The array goes into the event args without a copy, so handlers see later changes the
        // caller makes.
        OnEcho(new EchoEventArgs(echoes));
    }


    /// <summary>
    /// Raises the Echo event.
    /// </summary>
    protected virtual void OnEcho(EchoEventArgs e)
    {
        RaiseEvent(onEcho, e, false);
    }


    /// <summary>
    /// Raised when Marshal(Echo[]) is used.
    /// </summary>
    [
    Category("Marshaling Data"),
    Description("Raised when Marshal(Echo[]) is used.")
    ]
    public event EventHandler<EchoEventArgs> Echo
    {
        add
        {
            // Lock-free add: retries until no other thread swapped the delegate between reading
            // and writing it.
            EventHandler<EchoEventArgs> onEchoPrevious, onEchoCurrent = onEcho;
            do
            {
                onEchoPrevious = onEchoCurrent;
                onEchoCurrent = Interlocked.CompareExchange<EventHandler<EchoEventArgs>>(ref onEcho, (EventHandler<EchoEventArgs>)Delegate.Combine(onEchoPrevious, value), onEchoPrevious);
            }
            while (onEchoCurrent != onEchoPrevious);
        }

        remove
        {
            // Same compare-and-swap loop as add. Removing a handler that is absent leaves the list
            // unchanged.
            EventHandler<EchoEventArgs> onEchoPrevious, onEchoCurrent = onEcho;
            do
            {
                onEchoPrevious = onEchoCurrent;
                onEchoCurrent = Interlocked.CompareExchange<EventHandler<EchoEventArgs>>(ref onEcho, (EventHandler<EchoEventArgs>)Delegate.Remove(onEchoPrevious, value), onEchoPrevious);
            }
            while (onEchoCurrent != onEchoPrevious);
        }
    }
}
}
