using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace QuateTec
{
	using Briderix.Sockets;

    /// <summary>
  /// Represents an SNMP socket that is used to send and recieve requests.
  /// </summary>
  public class SnmpSocket: Socket
  {
    private bool _dualMode;
    private DtlsClientSession _dtlsClient;

    /// <summary>
    /// The SNMP defaults this socket operates with.
    /// </summary>
    public readonly SnmpBase Entity;

    private Timer _timer;
    private object _timerVariableLock = new object();
    private readonly object _dtlsRequestLock = new object();

    /// <summary>
    /// Initializes a new instance of the <see cref="SnmpSocket"/> class bound to the specified local 
    /// endpoint and operating according to the specified SNMP defaults.
    /// </summary>
    /// <param name="entity">Specifies settings that are applied to outgoing messages, as well as how
    /// incoming messages should be processed.</param>
    /// <param name="localEP">Specifies the local endpoint to bind this socket to.</param>
    /// <param name="dualMode">Specifies whether or not this socket should be used to recieve both IPv6 and IPv4 
    /// packets. If true, the socket's AddressFamily must be set to InterNetworkV6.</param>
    /// <remarks>
    /// Ensure that <paramref name="entity"/>.Transport is set to Transport.DTLS
    /// and set the <paramref name="entity"/>.ClientCertificateChain before calling this constructor.
    /// </remarks>
    [SecuritySafeCritical]
    public SnmpSocket(SnmpBase entity, System.Net.IPEndPoint localEP, bool dualMode) : base(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
    {
      if (entity.Transport == Transport.DTLS)
      {
        if (entity.ClientCertificateChain == null)
        {
          throw new System.InvalidOperationException(
            "The entity.ClientCertificateChain property cannot be null when entity.Transport is set to Transport.DTLS.");
        }
        if (entity.ClientCertificateChain.Count < 1)
        {
          throw new System.InvalidOperationException(
            "The entity.ClientCertificateChain property must contain at least one certificate when entity.Transport is set to Transport.DTLS.");
        }
      }

      // A DTLS session is created for every socket, including UDP ones, using whatever certificate
      // chain the entity holds. The chain is checked above only when the transport is DTLS.
      _dtlsClient = new DtlsClientSession(entity.ClientCertificateChain, entity.ValidationCallback, entity.FipsMode);

      // attempting to set the DualMode socket option on versions of windows
      // previous to Windows Vista is a runtime error
      if ((System.Environment.OSVersion.Platform == PlatformID.Win32NT)
        && (System.Environment.OSVersion.Version.Major < 6) && dualMode)
      {
        throw new PlatformNotSupportedException("Dual mode sockets are not supported by this version of Windows.");
      }

      if (localEP.AddressFamily == AddressFamily.InterNetwork && dualMode)
      {
        throw new ArgumentException("Dual mode requires an IPv6 local endpoint.", "dualMode");
      }
      
      // The assert is wrapped in try/catch so the constructor still works where the permission
      // cannot be asserted. It is reverted after binding.
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }

      Entity = entity;
      
      // A 1000 ms receive timeout makes every blocking receive fail with a timeout error. The
      // synchronous retry loop and broadcast collection depend on that error to end.
      ReceiveTimeout = 1000;

      if (dualMode)
      {
        // Turning IPv6Only off lets one IPv6 socket carry IPv4 traffic as well. Send and
        // ReceiveResponse use _dualMode to relax the family check and to match IPv4 replies by
        // port.
        SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
        _dualMode = true;
        try { SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true); }
        catch { }
      }

      if (localEP is IPEndPoint)
      {
        ((IPEndPoint)localEP).BindWithinRange(this);
      }
      else
      {
        Bind(new IPEndPoint(localEP.Address, localEP.Port));
      }

       try{CodeAccessPermission.RevertAssert();}catch{}
       try{new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();}catch{}
      
      // Broadcast is enabled on every socket so GetResponses can send to the broadcast address.
      SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SnmpSocket"/> class bound to the specified 
    /// endpoint and operating according to the specified SNMP defaults.
    /// </summary>
    /// <param name="entity">Specifies settings that are applied to outgoing messages, as well as how
    /// incoming messages should be processed.</param>
    /// <param name="localEP">Specifies the local endpoint to bind this socket to.</param>
    /// <remarks>
    /// Ensure that <paramref name="entity"/>.Transport is set to Transport.DTLS
    /// and set the <paramref name="entity"/>.ClientCertificateChain before calling this constructor.
    /// </remarks>
    [SecuritySafeCritical]
    public SnmpSocket(SnmpBase entity, System.Net.IPEndPoint localEP) : this(entity, localEP, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SnmpSocket"/> class with the specified SNMP defaults.
    /// </summary>
    /// <param name="entity">Specifies settings that are applied to outgoing messages, as well as how
    /// incoming messages should be processed.</param>
    public SnmpSocket(SnmpBase entity) : this(entity, new IPEndPoint(IPAddress.Any, 0))
    {
    }

    /// <summary>
    /// Closes the socket.
    /// </summary>
    public new void Close()
    {
      try
      {
        var x = _dtlsClient;
        if (x != null)
        {
          // The session is closed before the socket so no DTLS call runs on a closed socket. Any
          // error is swallowed, so closing always reaches base.Close.
          _dtlsClient.Close();
          _dtlsClient = null;
        }
      }
      catch
      {
      }
      try { Shutdown(SocketShutdown.Both); }catch{}
      finally { base.Close(); }
    }

    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for a <see cref="ResponseMessage"/> and returns that <see cref="ResponseMessage"/>.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="hostNameOrAddress">The host name or IP address of the agent to send the request to.</param> 
    /// <remarks>If this <see cref="SnmpSocket"/> represents an IPv6 socket, be sure to use a
    /// link-local address for the agent (ex: "fe80::211:43ff:fece:562", or "mydomain.com").</remarks>
    /// <returns>The <see cref="ResponseMessage"/>.</returns>
    public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress)
    {
      // These are the standard agent ports: 161 for plain UDP and 10161 for DTLS.
      return GetResponse(request, hostNameOrAddress,
        ((Entity.Transport == Transport.UDP) ? 161 : 10161));
    }


    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for a <see cref="ResponseMessage"/> and returns that <see cref="ResponseMessage"/>.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="hostNameOrAddress">The host name or IP address of the agent to send the request to.</param> 
    /// <param name="port">The port to send the request message to.</param> 
    /// <remarks>If this <see cref="SnmpSocket"/> represents an IPv6 socket, be sure to use a
    /// link-local address for the agent (ex: "fe80::211:43ff:fece:562", or "mydomain.com").</remarks>
    /// <returns>The <see cref="ResponseMessage"/>.</returns>
    public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress, int port)
    {
      return GetResponse(request, new IPEndPoint(hostNameOrAddress, AddressFamily, port));
    }


    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for a <see cref="ResponseMessage"/> and returns that <see cref="ResponseMessage"/>.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="target">The endpoint to send the request message to.</param> 
    /// <returns>The <see cref="ResponseMessage"/>.</returns>
    public ResponseMessage GetResponse(RequestMessage request, System.Net.IPEndPoint target)
    {
      return GetResponse(request, target, 0);
    }

    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for a <see cref="ResponseMessage"/> and returns that <see cref="ResponseMessage"/>.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="target">The endpoint to send the request message to.</param> 
    /// <param name="retries">The number of times to attempt to get a response from the agent</param> 
    /// <returns>The <see cref="ResponseMessage"/>.</returns>
    [SecuritySafeCritical]
    public ResponseMessage GetResponse(RequestMessage request, System.Net.IPEndPoint target, int retries)
    {
      return GetResponseWithRetries(request, target, retries, false);
    }

    

    [SecuritySafeCritical]
    internal ResponseMessage GetResponseWithRetries(RequestMessage request, System.Net.IPEndPoint target, int retries, bool IgnoreEID)
    {
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }

      // retries counts extra attempts. retries = 0 sends once, and retries = 2 sends up to three
      // times. Only a receive timeout leads to another send. Any other socket error, or a timeout
      // on the last attempt, is rethrown.
      int r = retries + 1;
      while (r > 0)
      {
        r--;
        Send(request, target);
        try
        {
          return ReceiveResponse(request, target, IgnoreEID);
        }
        catch (SocketException ex)
        {
          if (ex.SocketErrorCode != SocketError.TimedOut || r == 0)
          {
            throw;
          }
        }
      }
      // This is reached only if retries is negative, because then the loop body never runs.
      return null;
    }

    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for all <see cref="ResponseMessage"/>s and returns those <see cref="ResponseMessage"/>s.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <remarks>If this <see cref="SnmpSocket"/> represents an IPv6 socket, be sure to use a
    /// link-local address for the agent (ex: "fe80::211:43ff:fece:562", or "mydomain.com").</remarks>
    /// <returns>The <see cref="ResponseMessage"/>.</returns>
    public ResponseMessage[] GetResponses(RequestMessage request)
    {
      return GetResponses(
        request,
        new System.Net.IPEndPoint(
          LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.Parse("ff02::1") : IPAddress.Broadcast,
          request is InformMessage ? 162 : 161)
      );
    }


    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for all <see cref="ResponseMessage"/>s and returns those <see cref="ResponseMessage"/>s.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="broadcastEP">The endpoint to send the request message to.</param> 
    /// <returns>The <see cref="ResponseMessage"/>.</returns>
    public ResponseMessage[] GetResponses(RequestMessage request, System.Net.IPEndPoint broadcastEP)
    {
      var list = new List<ResponseMessage>();
      try
      {
        Send(request, broadcastEP);
        while (true)
        {
          try
          {
            // Passing null for the endpoint skips the dual-mode port check, so replies from any
            // responder are accepted. Replies must still match the request's Id.
            list.Add(Receive(request, null));
          }
          catch (DecodingException ex)
          {
            Entity.Marshal(ex);
          }
        }
      }
      catch (SocketException ex)
      {
        if (ex.ErrorCode != 10060)
        {
          throw;
        }
      }

      return list.ToArray();
    }

    /// <summary>
    /// Sends a <see cref="RequestMessage"/>, waits for a <see cref="ResponseMessage"/> and calls the given callback method to process the response.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="target">The endpoint to send the request message to.</param> 
    /// <param name="timeout">The amount of time to wait for the agent to respond, in milliseconds.</param> 
    /// <param name="retries">The number of attempts to receive a response from the agent.</param> 
    /// <param name="callback">The delegate to call once the response has been received.</param> 
    /// <param name="state">An object that will be passed on to the response callback, which may be used to maintain state across calls to <see cref="SnmpSocket.GetResponseAsync(RequestMessage, System.Net.IPEndPoint, int, int, ResponseReceived, object)"/>.</param> 
    [SecuritySafeCritical]
    public void GetResponseAsync(RequestMessage request, System.Net.IPEndPoint target, int timeout, int retries, ResponseReceived callback, object state)
    {
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }

      // Only one UDP asynchronous request may be outstanding per socket, because _timer and the
      // UserToken state are per-socket. _timer returns to null only when the request completes or
      // fails, so a later call is allowed after that. The DTLS branch never sets _timer, so this
      // check does not limit DTLS calls.
      if (_timer != null)
      {
        throw new InvalidOperationException("GetResponseAsync() has already been invoked on this SnmpSocket. Create a new SnmpSocket if parallel tasks are desired.");
      }

      switch (Entity.Transport)
      {
        case Transport.UDP:
          Send(request, target);
          // The receive endpoint uses this socket's own family with port 0. ReceiveFromAsync needs
          // it to know which kind of address to fill in with the sender.
          var args = new SocketAsyncEventArgs {RemoteEndPoint = new System.Net.IPEndPoint(((System.Net.IPEndPoint) LocalEndPoint).Address, 0)};
          args.SetBuffer(new byte[65536], 0, 65536);
          args.UserToken = new object[] {request, target, timeout, retries, callback, state};
          args.Completed += _ReceiveFrom;
          // The timer is created before the receive is posted, so a synchronous completion inside
          // ReceiveFromAsync can still find and dispose it.
          _timer = new Timer(_Timeout, args, timeout, Timeout.Infinite);
          // A false return means the receive finished synchronously and Completed will not fire,
          // so the handler is called directly.
          if (ReceiveFromAsync(args) == false)
          {
            _ReceiveFrom(this, args);
          }

          break;
        case Transport.DTLS:
          var objectArray = new object[] { request, target, timeout, retries, callback, state };
          // DTLS replies are read through the session's blocking Receive, so the asynchronous form
          // runs the synchronous retry loop on a dedicated thread. The callback therefore runs on
          // that thread.
          var thr = new Thread(_GetResponseAsyncDtls);
          thr.Start(objectArray);
          break;
      }
    }

    void _GetResponseAsyncDtls(object o)
    {
      var r = (o as object[])[0] as RequestMessage;
      var t = (o as object[])[1] as System.Net.IPEndPoint;
      var to = (int)(o as object[])[2];
      var re = (int)(o as object[])[3];
      var cb = (o as object[])[4] as ResponseReceived;
      var state = (o as object[])[5];

      try
      {
        ResponseMessage response;
        lock (_dtlsRequestLock)
        {
          response = GetResponse(r, t, re);
        }
        cb(r, response, null, state);
      }
      catch (Exception ex)
      {
        cb(r, null, ex, state);
      }
    }

    [SecuritySafeCritical]
    void _Timeout(object state)
    {
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }
      object t = _timerVariableLock;
      lock (t)
      {
        // A null _timer means the operation has already completed or failed, so a timer tick that
        // arrives late does nothing.
        if (_timer == null)
        {
          return;
        }
        var args = (SocketAsyncEventArgs) state;
        var data = args.UserToken as object[];
        var request = data[0] as RequestMessage;
        var target = data[1] as System.Net.IPEndPoint;

        var timeout = (int) data[2];
        var retries = (int) data[3];

        // The retry count lives in the shared UserToken array and is decremented on every tick.
        // With retries = 2 there are two resends after the first send, and the third tick wakes
        // the receive. Each tick re-arms the timer for one more timeout period only.
        data[3] = retries - 1;

        if (retries > 0)
        {
          Send(request, target);
          _timer.Change(timeout, Timeout.Infinite);
        }
        else
        {

          // Reaching the retry limit sends an empty datagram to this socket's own port so the
          // pending ReceiveFromAsync completes with zero bytes, which _ReceiveFrom reports as a
          // timeout (SocketException 10060). A wildcard bind address cannot be sent to, so the
          // loopback address of the matching family is used instead.
          if (((System.Net.IPEndPoint) LocalEndPoint).Address.GetHashCode() == IPAddress.Any.GetHashCode())
          {
            SendTo(new byte[0], new System.Net.IPEndPoint(IPAddress.Loopback, ((System.Net.IPEndPoint) LocalEndPoint).Port));
          }
          else if (((System.Net.IPEndPoint) LocalEndPoint).Address.GetHashCode() == IPAddress.IPv6Any.GetHashCode())
          {
            SendTo(new byte[0], new System.Net.IPEndPoint(IPAddress.IPv6Loopback, ((System.Net.IPEndPoint) LocalEndPoint).Port));
          }
          else
          {
            base.SendTo(new byte[0], LocalEndPoint);
          }
        }
      }
    }

    void _DisposeTimer()
    {
      if (_timer != null)
      {
        _timer.Dispose();
      }
      _timer = null;
    }

    [SecuritySafeCritical]
    void _ReceiveFrom(object sender, SocketAsyncEventArgs args)
    {
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }

      // The timer callback and the receive completion share this lock. That keeps _Timeout from
      // resending or waking the receive while a reply is being processed, or after _DisposeTimer
      // has cleared _timer.
      object t = _timerVariableLock;
      lock (t)
      {
        var data = args.UserToken as object[];
        var request = data[0] as RequestMessage;
        var callback = data[4] as ResponseReceived;
        object userState = data[5];

        try
        {
          // A zero-byte completion is the wake-up datagram sent by _Timeout, so it is turned into
          // a timeout error (10060). Any other socket error is passed through with its own code.
          if (args.SocketError != SocketError.Success || args.BytesTransferred == 0)
          {
            _DisposeTimer();
            callback(request, null, args.SocketError == SocketError.Success ? new SocketException(10060) : new SocketException((int)args.SocketError), userState);
            args.Dispose();
            return;
          }

          var response = MessageBase.Create(new Segment(args.Buffer, 0, args.BytesTransferred), args.RemoteEndPoint as System.Net.IPEndPoint, request.Security, Entity) as ResponseMessage;
          response.Destination = LocalEndPoint as System.Net.IPEndPoint;
          response.DeliveryStatus = DeliveryStatus.Received;

          Entity.RaiseLog(response);

          // Replies are matched to the request by message security Id for version 3 and by request
          // Id otherwise. A mismatch re-arms the same receive without resetting the timer, so
          // stray datagrams do not use up retries.
          if (((request.Version == SnmpVersion.Three) && (request.Security.Id != response.Security.Id))
             || ((request.Version != SnmpVersion.Three) && (request.Id != response.Id)))
          {
            if (ReceiveFromAsync(args) == false)
            {
              _ReceiveFrom(this, args);
            }
            return;
          }

          // A report that HandleReportMessage answers has already triggered a resend with
          // corrected engine values, so the receive is re-armed instead of completing. The shared
          // RetryCount field limits how many of these resends happen in a row.
          if (((response is ReportMessage) && HandleReportMessage(response as ReportMessage, request, args.RemoteEndPoint as System.Net.IPEndPoint, ref RetryCount)))
          {
            if (ReceiveFromAsync(args) == false)
            {
              _ReceiveFrom(this, args);
            }
            return;
          }
          _DisposeTimer();
          args.Dispose();
          _ResetEngineConfigurationRetryCount();
          callback(request, response, null, userState);

        }
        catch (Exception ex)
        {
          _DisposeTimer();
          args.Dispose();
          callback(request, null, ex, userState);
        }
      }
    }

    void _ReceiveFromCallback(RequestMessage request, ResponseMessage response, Exception exception, object state)
    {
      var tcs = state as System.Threading.Tasks.TaskCompletionSource<ResponseMessage>;
      if (response != null)
      {
        tcs.TrySetResult(response);
      }
      else
      {
        tcs.TrySetException(exception);
      }
    }

    /// <summary>
    /// Asynchronously Sends a <see cref="RequestMessage"/> and waits for a <see cref="ResponseMessage"/>.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to be sent.</param> 
    /// <param name="target">The endpoint to send the request message to.</param> 
    /// <param name="timeout">The amount of time to wait for the agent to respond, in milliseconds.</param> 
    /// <param name="retries">The number of attempts to receive a response from the agent.</param> 
    public System.Threading.Tasks.Task<ResponseMessage> GetResponseTaskAsync(RequestMessage request, System.Net.IPEndPoint target, int timeout, int retries)
    {
      var tcs = new System.Threading.Tasks.TaskCompletionSource<ResponseMessage>();
      GetResponseAsync(request, target, timeout, retries, _ReceiveFromCallback, tcs);
      return tcs.Task;
    }

    /// <summary>
    /// Receives a <see cref="ResponseMessage"/> and processes it according to SNMP defaults.
    /// </summary>
    /// <remarks>
    /// Due to the stateless nature of the SNMP protocol, it is extremely important for the specified 
    /// <paramref name="request"/> message to match the <see cref="ResponseMessage"/> received.
    /// For this reason, it is highly recommended you only specify a <paramref name="remoteEP"/> 
    /// and not a <paramref name="request"/> message. A null <paramref name="request"/> message specifies
    /// that no error checking should be preformed on the returned <see cref="ResponseMessage"/>;
    /// be aware of the potential consequences of doing this.
    /// </remarks>
    /// <param name="request">The original <see cref="RequestMessage"/> that resulted in the response to
    /// be received, or null.</param>
    /// <param name="remoteEP">The endpoint over which to receive the response.</param>
    /// <returns>The <see cref="ResponseMessage"/> that was recieved.</returns>
    /// <seealso cref="SnmpBase.MessageReceived"/>
    [SecuritySafeCritical]
    public ResponseMessage Receive(RequestMessage request, System.Net.IPEndPoint remoteEP)
    {
      return ReceiveResponse(request, remoteEP, false);
    }

    /// <summary>
    /// This retry budget is shared by every exchange on the socket, synchronous and asynchronous
    /// alike, and is reset to 5 after each accepted response or when it runs out.
    /// </summary>
    int RetryCount = 5;
    void _ResetEngineConfigurationRetryCount()
    {
      RetryCount = 5;
    }
    
    [SecuritySafeCritical]
    internal ResponseMessage ReceiveResponse(RequestMessage request, System.Net.IPEndPoint remoteEP, bool IgnoreEID)
    {
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }
      if (request == null)
      {
        throw new ArgumentNullException("request");
      }

      while (true)
      {
        var buffer = new byte[65536];
        EndPoint remote = new System.Net.IPEndPoint(((System.Net.IPEndPoint)LocalEndPoint).Address, 0);
        while (true)
        {
          var bufferIdx = 0;
          switch (Entity.Transport)
          {
            case Transport.UDP:
              bufferIdx = ReceiveFrom(buffer, ref remote);
              break;
            case Transport.DTLS:
              bufferIdx = _dtlsClient.Receive(buffer, 0, buffer.Length, 0);
              remote = _dtlsClient.remoteEndPoint;
              break;
          }
          var ipEP = remote as System.Net.IPEndPoint;
          var response = MessageBase.Create(new Segment(buffer, 0, bufferIdx), ipEP, request.Security, Entity) as ResponseMessage;
          response.Origin = ipEP;
          response.Destination = LocalEndPoint as System.Net.IPEndPoint;
          response.DeliveryStatus = DeliveryStatus.Received;
          Entity.RaiseLog(response);

          //packet info
          if ((remoteEP != null) && _dualMode && (remoteEP.AddressFamily == AddressFamily.InterNetwork))
          {
            if (ipEP.Port != remoteEP.Port)
            {
              continue;
            }
          }

          // Responses that do not match the request are dropped and the loop reads again. Each
          // read can wait up to ReceiveTimeout, so a steady stream of unrelated traffic can keep
          // this call waiting.
          if (((request.Version == SnmpVersion.Three) && (request.Security.Id != response.Security.Id))
              || ((request.Version != SnmpVersion.Three) && (request.Id != response.Id)))
          {
            continue;
          }

          // A reply carrying this context Id is treated as a request for the context Id found in
          // its first variable. The request is resent with that value, which is also cached for
          // the endpoint. RetryCount limits how many times this happens in a row.
          if (ByteArrayEqualityComparer.AreEqual(response.Security.ContextId, new byte[] {0x80, 0x00, 0x00, 0x00, 0x06}))
          {
            var contextIdValue = (response.Variables.Count > 0) ? response.Variables[0].Value as SimpleType.OctetString : null;
            if (contextIdValue == null)
            {
              continue;
            }
            if (RetryCount <= 0)
            {
              _ResetEngineConfigurationRetryCount();
              throw new Exception("The remote context ID could not be configured.");
            }
            RetryCount--;
            request.Security.ContextId = contextIdValue.Value;
            // The cached engine keeps this context Id with time and boots of 0, and Send copies it
            // into later version 3 requests to this endpoint.
            Entity.Security.EngineCache[Security.EndpointKey(remoteEP)] = new Engine(request.Security.ContextId, 0, 0);
            Send(request, remoteEP);
            // The retry goes through Receive, which passes IgnoreEID = false, so a caller's
            // IgnoreEID setting does not carry over to the retried exchange.
            return Receive(request, remoteEP);
          }

          // With IgnoreEID set, engine-discovery reports are returned to the caller as-is instead
          // of being handled here.
          if (!IgnoreEID && response is ReportMessage)
          {
            if (HandleReportMessage(response as ReportMessage, request, ipEP, ref RetryCount))
            {
              return Receive(request, remoteEP);
            }
          }
          // A response was accepted, so the engine-configuration retry budget is restored to 5 for
          // the next exchange.
          _ResetEngineConfigurationRetryCount();
          return response;
        }

      }
    }


    /// <summary>
    /// Sends an SNMP request and does not wait for a response.
    /// </summary>
    /// <param name="request">The <see cref="RequestMessage"/> to send.</param>
    /// <param name="remoteEP">The endpoint to send the request message to.</param>
    [SecuritySafeCritical]
    public void Send(RequestMessage request, System.Net.IPEndPoint remoteEP)
    {
      try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
      catch { }

      var fam = LocalEndPoint.AddressFamily;
      var targetFam = remoteEP.AddressFamily;
      // A dual-mode IPv6 socket may send to IPv4 targets. Otherwise the families must match, or an
      // ArgumentException is thrown.
      if ((fam != targetFam) && !_dualMode)
      {
        throw new ArgumentException(
          "Address family of destination does not match address family of socket.",
          "remoteEP",
          new SocketException((int) SocketError.Fault));
      }

      request.Origin = LocalEndPoint as System.Net.IPEndPoint;
      request.Destination = remoteEP;
      request.DeliveryStatus = DeliveryStatus.Sent;

      if (request.Version == SnmpVersion.Three)
      {
        // Engine time and boots are cleared on every send, so only values from the endpoint cache,
        // or values written into the request after this point, are sent.
        request.Security.EngineTime = request.Security.EngineBoots = 0;
        if (Entity.Transport == Transport.UDP)
          request.Security.Model = SecurityModel.USM;
        else
          request.Security.Model = SecurityModel.TSM;

        Engine engine;
        if (Entity.Security.EngineCache.TryGetValue(Security.EndpointKey(remoteEP), out engine))
        {
          // Cached engine values are used only when the request has no engine Id yet or names the
          // same engine. An explicit engine Id that differs from the cached one is sent without
          // cached time or boots.
          if ((request.Security.EngineId.Length == 0) || ByteArrayEqualityComparer.AreEqual(engine.Id, request.Security.EngineId))
          {
            request.Security.EngineId = engine.Id;
            request.Security.EngineTime = engine.Time;
            request.Security.EngineBoots = engine.Boots;
          }
        }
      }
      var data = request.Encode(Entity.FipsMode);
      switch (Entity.Transport)
      {
        case Transport.UDP:
          var args = new SocketAsyncEventArgs {RemoteEndPoint = remoteEP};
          args.SetBuffer(data, 0, data.Length);
          args.Completed += _SendCompleted;
          // A false return means the send completed synchronously and _SendCompleted will not run,
          // so the args are disposed here and any error is thrown. Otherwise _SendCompleted
          // disposes them later, and asynchronous send errors are not reported.
          if (SendToAsync(args) == false)
          {
            var error = args.SocketError;
            args.Dispose();
            if (error != SocketError.Success)
            {
              throw new SocketException((int) error);
            }
          }
          break;
        case Transport.DTLS:
          _dtlsClient.Send(this, remoteEP, data, 0, data.Length);
          break;
      }
      Entity.RaiseLog(request);
    }

    void _SendCompleted(object sender, SocketAsyncEventArgs args)
    {
      args.Dispose();
    }

    /// <summary>
    /// Performs an SNMP Walk Operation on the specified host.
    /// </summary>
    /// <param name="rootOid">The root OID for the operation.</param>
    /// <param name="agentNameOrAddress">The IP Address to walk.</param>
    /// <returns>A <see cref="VariableList"/> object containing all of the variables discovered in the walk.</returns>
    public VariableList Walk(string rootOid, string agentNameOrAddress)
    {
      return Walk(rootOid, SnmpVersion.One, "public", null, new IPEndPoint(agentNameOrAddress, AddressFamily, ((Entity.Transport == Transport.UDP) ? 161 : 10161)), 0);
    }


    /// <summary>
    /// Performs an SNMP Walk Operation using a SNMPv1 or SNMPv2 GetNext request on the specified host.
    /// </summary>
    /// <param name="rootOid">The root OID for the operation.</param>
    /// <param name="version">The SNMP version to use to perform the walk.</param>
    /// <param name="community">The community string for the Walk.</param>
    /// <param name="security">The security object for the walk. Could be null if version not version 3.</param>
    /// <param name="agentEP">The endpoint of the agent to walk.</param>
    /// <param name="retries">The number of times to retry sent requests.</param>
    /// <returns>A <see cref="VariableList"/> object containing all of the variables discovered in the walk.</returns>
    public VariableList Walk(string rootOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries)
    {
      var varlist = new VariableList();
      GetNextMessage nextmsg = new GetNextMessage();
      switch (version)
      {
        case SnmpVersion.One:
        case SnmpVersion.Two:
          if (string.IsNullOrEmpty(community))
          {
            community = "public";
          }
          nextmsg.Community = community;
          break;

        case SnmpVersion.Three:
          if (security == null)
          {
            throw new ArgumentException("Security must be set for version 3 requests.", "security");
          }
          break;
      }
      nextmsg.Security = security;
      nextmsg.Version = version;
      nextmsg.Variables.Add(new Variable(rootOid));
      ResponseMessage response = GetResponse(nextmsg, agentEP, retries);

      if (response.ErrorStatus != ErrorStatus.Success)
      {
        throw new Exception("Initial GetNext operation failed with an ErrorStatus of " + response.ErrorStatus);
      }

      if (response is ReportMessage)
      {
        throw new Exception("Initial GetNext operation failed with an ReportType of " + ((ReportMessage)response).Type);
      }


      // Each GetNext resumes from the last Id returned. The walk ends at the first Id outside
      // rootOid, at EndOfMibView, or at an error status. The prefix includes the dot, so
      // "1.3.6.1.2" does not accept Ids starting with "1.3.6.1.20".
      while (response.ErrorStatus == ErrorStatus.Success)
      {
        if (!response.Variables[0].Id.StartsWith(rootOid + "."))
          break;
        if (response.Variables[0].Value is SimpleType.EndOfMibView)
          break;

        // An Id that has already been seen is not added again, so an agent that repeats the same
        // Id does not create duplicates. The request still continues from that Id.
        if (!varlist.ContainsKey(response.Variables[0].Id))
        {
          varlist.Add(response.Variables[0].Id, response.Variables[0]);
        }
        nextmsg = new GetNextMessage();
        // Later requests copy community, version and security from the response, so any engine
        // values learned during the first exchange are reused.
        nextmsg.Community = response.Community;
        nextmsg.Version = response.Version;
        nextmsg.Security = response.Security;

        nextmsg.Variables.Add(new Variable(response.Variables[0].Id));
        response = GetResponse(nextmsg, agentEP, retries);
      }
      return varlist;
    }

    /// <summary>
    /// Performs an SNMP Walk Operation on the specified host using GetBulk requests.
    /// </summary>
    /// <param name="rootOid">The root OID for the operation.</param>
    /// <param name="version">The SNMP version to use to perform the walk.</param>
    /// <param name="community">The community string for the Walk.</param>
    /// <param name="security">The security object for the walk. Could be null if version is not version 3.</param>
    /// <param name="agentEP">The endpoint of the agent to walk.</param>
    /// <param name="retries">The number of times to retry sent requests.</param>
    /// <param name="maxRepetitions">The maximum number of repetitions of the GetBulk operation.</param>
    /// <returns>A <see cref="VariableList"/> object containing all of the variables discovered in the walk.</returns>
    public VariableList Walk(string rootOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries, int maxRepetitions)
    {
      var varlist = new VariableList();
      switch (version)
      {
        case SnmpVersion.One:
          throw new ArgumentException("This method uses GetBulk requests which require version 2 or higher.", "version");

        case SnmpVersion.Three:
          if (security == null)
          {
            throw new ArgumentException("Security must be set for version 3 requests.", "security");
          }
          break;
      }
      var done = false;

      var oidroot = rootOid;
      ResponseMessage response = new ResponseMessage();
      while (!done)
      {
        var retriesLeft = retries + 1;
        while (retriesLeft > 0)
        {
          try
          {
            // Each batch is a fresh GetBulk starting at the last Id from the previous batch, with
            // no non-repeaters, so up to maxRepetitions variables come back per request.
            response = _DoInitialBulkGetRequest(agentEP, oidroot, community, maxRepetitions, version, security);
            if (response.ErrorStatus != ErrorStatus.Success)
            {
              throw new Exception("Initial GetBulk operation failed with an ErrorStatus of " + response.ErrorStatus);
            }

            if (response is ReportMessage)
            {
              throw new Exception("Initial GetBulk operation failed with an ReportType of " + ((ReportMessage)response).Type);
            }

            // Setting retriesLeft to 0 ends the retry loop after a valid reply. Error statuses and
            // reports are thrown as plain Exceptions, so they are not retried. Only timeouts
            // (10060) are retried, up to retries + 1 attempts.
            retriesLeft = 0;
          }
          catch (SocketException ex)
          {
            retriesLeft--;

            if (ex.ErrorCode != 10060 || retriesLeft == 0)
            {
              throw;
            }
          }
        }

        Variable lastVariable = null;
        // Every variable in the batch is checked. done is set as soon as any variable falls
        // outside the root, but the next request still starts from the last variable in the batch.
        for (var i = 0; i < response.Variables.Count; i++)
        {
          lastVariable = response.Variables[i];
          if ((response.ErrorStatus == ErrorStatus.Success) &&
              (lastVariable.Id.StartsWith(rootOid + ".") && !(lastVariable.Value is SimpleType.EndOfMibView)))
          {
            if (!varlist.ContainsKey(lastVariable.Id))
            {
              varlist.Add(lastVariable.Id, lastVariable);
            }
          }
          else
          {
            done = true;
          }
        }
        oidroot = lastVariable.Id;
      }
      return varlist;
    }



    /// <summary>
    /// Retrieves all of the <see cref="Variable"/>s for an entire table from an agent by performing a walk operation specifically for SNMPv1 or v2.
    /// </summary>
    /// <param name="tableOid">The unique object ID (OID) for the table.</param>
    /// <param name="agentNameOrAddress">The hostname or IP address of the agent to get the table from.</param>
    /// <returns>
    /// A two-dimensional array of <see cref="Variable"/>s where the first index is the non repeater id and the second index is the repeater id.
    /// </returns>
    public Variable[,] GetTable(string tableOid, string agentNameOrAddress)
    {
      return GetTable(tableOid, SnmpVersion.One, "public", null, new IPEndPoint(agentNameOrAddress, AddressFamily, ((Entity.Transport == Transport.UDP) ? 161 : 10161)), 0);
    }

    /// <summary>
    /// Retrieves all of the <see cref="Variable"/>s for an object in an SNMP <see cref="TableTypeMapping">Table</see> from an agent by performing a walk operation.
    /// </summary>
    /// <param name="tableOid">The unique object ID (OID) for the table.</param>
    /// <param name="version">The SNMP version to use to obtain the table.</param>
    /// <param name="community">The community string for the agent.</param>
    /// <param name="security">The security object for the walk. Could be null if version not version 3.</param>
    /// <param name="agentEP">The endpoint for the agent to get the table from.</param>
    /// <param name="retries">The number of times to retry sent requests.</param>
    /// <returns>A two-dimensional array of <see cref="Variable"/>s where the first index is the non repeater id and the second index is the repeater id.</returns>
    public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries)
    {
      var varlist = Walk(tableOid, version, community, security, agentEP, retries);
      return _WalkResultToTable(varlist, tableOid);
    }

    /// <summary>
    /// Retrieves all of the <see cref="Variable"/>s for an object in an SNMP <see cref="TableTypeMapping">Table</see> from an agent by performing a walk operation using GetBulk requests.
    /// </summary>
    /// <param name="tableOid">The unique object ID (OID) for the table.</param>
    /// <param name="version">The SNMP version to use to obtain the table.</param>
    /// <param name="community">The community string for the agent.</param>
    /// <param name="security">The Security object to use formerly. Could be null if version not version 3.</param>
    /// <param name="agentEP">The endpoint for the agent to get the table from.</param>
    /// <param name="retries">The number of times to retry sent requests.</param>
    /// <param name="maxRepetitions">The maximum number of repetitions of the GetBulk operation.</param>
    /// <returns>A two-dimensional array of <see cref="Variable"/>s where the first index is the non repeater id and the second index is the repeater id.</returns>
    public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries, int maxRepetitions)
    {
      var varlist = Walk(tableOid, version, community, security, agentEP, retries, maxRepetitions);
      return _WalkResultToTable(varlist, tableOid);
    }

    ResponseMessage _DoInitialBulkGetRequest(System.Net.IPEndPoint agentEP, string rootOid, string community, int maxRepetitions, SnmpVersion version, Security security)
    {
      var getbulkmsg = new GetBulkMessage();
      getbulkmsg.NonRepeaters = 0;
      getbulkmsg.Repetitions = maxRepetitions;
      getbulkmsg.Community = community;
      getbulkmsg.Version = version;
      getbulkmsg.Security = security;

      getbulkmsg.Variables.Add(new Variable(rootOid));

      return GetResponse(getbulkmsg, agentEP);
    }

    Variable[,] _WalkResultToTable(VariableList list, string tableOid)
    {
      var repeaters = new ArrayList();
      var nonrepeaters = new ArrayList();
      // Table Ids are expected to look like tableOid.1.column.index. For example, "T.1.3.7" gives
      // column "3" and index "7". Rows follow the order in which each index was first seen, and
      // columns follow the order in which each column was first seen.
      var tableOidPrefix = tableOid + ".1.";
      foreach (Variable var in list.Values)
      {
        var repeaterStr = var.Id.Substring(tableOidPrefix.Length);
        repeaterStr = repeaterStr.Substring(repeaterStr.IndexOf(".") + 1);
        if (!repeaters.Contains(repeaterStr))
          repeaters.Add(repeaterStr);
        var noRepeaterStr = var.Id.Substring(tableOidPrefix.Length);
        noRepeaterStr = noRepeaterStr.Substring(0, noRepeaterStr.IndexOf('.'));
        if (!nonrepeaters.Contains(noRepeaterStr))
          nonrepeaters.Add(noRepeaterStr);
      }
      // The array is [index, column]. A cell stays null when a row has no value for that column.
      var returnValue = new Variable[repeaters.Count, nonrepeaters.Count];
      foreach (Variable var in list.Values)
      {
        var repeaterStr = var.Id.Substring(tableOidPrefix.Length);
        repeaterStr = repeaterStr.Substring(repeaterStr.IndexOf(".") + 1);
        var repeaterId = repeaters.IndexOf(repeaterStr);
        var noRepeaterStr = var.Id.Substring(tableOidPrefix.Length);
        noRepeaterStr = noRepeaterStr.Substring(0, noRepeaterStr.IndexOf('.'));
        var noRepeaterId = nonrepeaters.IndexOf(noRepeaterStr);
        returnValue[repeaterId, noRepeaterId] = var;
      }
      return returnValue;
    }


    internal bool HandleReportMessage(ReportMessage response, RequestMessage request, System.Net.IPEndPoint ipEP, ref int retriesLeft)
    {
      switch (response.Type)
      {
        case ReportType.UnknownEngineId:
          {
            // If the report names the engine Id already in use, discovery cannot make progress, so
            // false is returned and the report goes back to the caller.
            if (ByteArrayEqualityComparer.AreEqual(response.Security.EngineId, request.Security.EngineId))
              return false;
            request.Security.EngineId = response.Security.EngineId;
            request.Security.EngineTime = response.Security.EngineTime;
            request.Security.EngineBoots = response.Security.EngineBoots;

            // The user's engine Id is filled in only when it is null or empty, so an engine Id set
            // explicitly by the caller is kept.
            if (((request.Security.User.EngineId != null) && request.Security.User.EngineId.SequenceEqual(new byte[0])) || (request.Security.User.EngineId == null))
              request.Security.User.EngineId = response.Security.EngineId;

            if (retriesLeft <= 0)
            {
              _ResetEngineConfigurationRetryCount();
              throw new Exception("The remote Engine ID, Time or Boots could not be configured.");
            }
            retriesLeft--;
            Entity.Security.EngineCache[Security.EndpointKey(ipEP)] = new Engine(request.Security.EngineId, request.Security.EngineBoots, request.Security.EngineTime);
            // Resending here means the caller must keep receiving on the same socket. A true
            // return tells both receive paths to wait again instead of returning the report.
            Send(request, ipEP);
            return true;
          }

        case ReportType.NotInTimeWindow:
          // The agent's current time and boots are adopted so the resent request falls inside its
          // time window.
          request.Security.EngineTime = response.Security.EngineTime;
          request.Security.EngineBoots = response.Security.EngineBoots;
          if (retriesLeft <= 0)
          {
            _ResetEngineConfigurationRetryCount();
            throw new Exception("The remote host has indicated that we are outside of the valid time window.");
          }
          retriesLeft--;
          Entity.Security.EngineCache[Security.EndpointKey(ipEP)] = new Engine(request.Security.EngineId, request.Security.EngineBoots, request.Security.EngineTime);
          Send(request, ipEP);
          return true;
      }
      return false;
    }
  }
}
