/*
 * Wraps a System.Net.Sockets.Socket and forwards nearly every property and operation to it,
 * exposing them as virtual members so a derived class such as ProxySocket can reroute connect,
 * listen and accept through a proxy. The accept methods come in two forms: one returns a new
 * wrapper, and the other fills a wrapper the caller already made, which lets a derived class keep
 * its own type for the accepted connection. Disposal closes the wrapped socket once, and two
 * events report debug text and connection results to subscribers.
 */
namespace Weldatia.Net.Sockets
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	public class SocketBase : IDisposable
	{
		#region Member Variables

		/// <summary>
		/// The wrapped socket. Every property and forwarding method dereferences it without a
		/// check, so it must be set before use; after the internal constructor it stays null until
		/// an Accept or EndAccept overload assigns it.
		/// </summary>
		internal System.Net.Sockets.Socket socket;
		/// <summary>
		/// Set by the first Dispose(bool) call, so later calls do nothing.
		/// </summary>
		bool m_bDisposed=false;

		/// <summary>
		/// Threshold that LogDebug compares each message's mode against.
		/// </summary>
		internal DebugModes debugMode;

		#endregion

		#region Constructors

		/// <summary>
		/// Builds an empty wrapper with no socket, for the accept paths to fill and for derived
		/// classes that supply the socket later.
		/// </summary>
		internal SocketBase()
		{
			socket = null;
		}

		/// <summary>
		/// Creates a new SocketBase.
		/// </summary>
		/// <param name="AddressFamily">IP Address Family</param>
		/// <param name="SocketType">Socket Type</param>
		/// <param name="ProtocolType">Protocol (TCP/IP)</param>
		public SocketBase(AddressFamily AddressFamily, SocketType SocketType, ProtocolType ProtocolType)
		{
			socket = new System.Net.Sockets.Socket(AddressFamily, SocketType, ProtocolType);
		}

		#endregion

		#region IDisposable implementation

		/// <summary>
		/// Closes the socket through Dispose(true) and tells the garbage collector not to finalize
		/// this object.
		/// </summary>
		public void Dispose() 
		{
			Dispose( true );
			GC.SuppressFinalize( this );     
		}  

		public void Dispose(bool Disposing) 
		{
			if (!m_bDisposed)
			{
				// Only the explicit path touches the socket; a false argument just marks the
				// object disposed, after which a later Dispose(true) no longer closes it.
				if (Disposing)
				{
					#region Close Socket
					// Any exception from Close is swallowed, so disposing never throws.
					try
					{
						// attempt to close the socket
						if (socket != null) socket.Close();
					}
					catch (Exception) {}
					#endregion
				}
				m_bDisposed = true;
			}
		}

		#endregion

		#region Socket properties

		/// <summary>
		/// Gets the AddressFamily of this socket
		/// </summary>
		/// 

		public AddressFamily AddressFamily
		{
			get
			{
				return socket.AddressFamily;
			}
		}

		/// <summary>
		/// Gets the # of bytes that have arrived and are ready to be read.
		/// used to determine if there is any data waiting to be Received() or Read()
		/// </summary>
		/// 

		public virtual int Available
		{
			get
			{
				return socket.Available;
			}
		}

		/// <summary>
		/// Sets or Gets the blocking mode of this socket.
		/// </summary>
		/// 

		public bool Blocking
		{
			get
			{
				return socket.Blocking;
			}
			set
			{
				socket.Blocking = value;
			}
		}

		/// <summary>
		/// Gets if the socket is connected
		/// </summary>
		/// 

		public bool Connected
		{
			get
			{
				return socket.Connected;
			}
		}

		/// <summary>
		/// Gets the OS assigned handle for this socket.
		/// </summary>
		/// 

		public IntPtr Handle
		{
			get
			{
				return socket.Handle;
			}
		}

		/// <summary>
		/// Gets the EndPoint that represents the local IP Address
		/// and Port of this connection
		/// </summary>
		/// 

		public virtual EndPoint LocalEndPoint
		{
			get
			{
				// Virtual so ProxySocket can report the address the SOCKS proxy bound instead of
				// the local socket's own.
				return this.socket.LocalEndPoint;
			}
		}

		/// <summary>
		/// Gets the Protocol that this socket is currently using.
		/// </summary>
		/// 

		public ProtocolType ProtocolType
		{
			get
			{
				return socket.ProtocolType;
			}
		}

		/// <summary>
		/// Gets the EndPoint that represents the Remote IP Address
		/// and Port of this connection
		/// </summary>
		/// 

		public EndPoint RemoteEndPoint
		{
			get
			{
				return socket.RemoteEndPoint;
			}
		}

		/// <summary>
		/// Gets the type of the socket.
		/// </summary>
		public SocketType SocketType
		{
			get
			{
				return socket.SocketType;
			}
		}

		/// <summary>
		/// Sets or Gets if debug events will be sent, should call this first if you want to trap debug messages
		/// </summary>
		/// 

		public DebugModes DebugMode
		{
			get
			{
				return debugMode;
			}
			set
			{
				debugMode = value;
			}
		}


		#endregion

		#region Connected Event

		public delegate void ConnectedDelegate(int ErrorCode);
		/// <summary>
		/// Raised only through RaiseConnected with the error code passed to it; nothing in this
		/// class calls that method.
		/// </summary>
		public event ConnectedDelegate ConnectedEvent;

		#endregion

		#region Socket Instance Methods

		/// <summary>
		/// Blocks until a peer connects, then wraps the accepted socket in a new SocketBase; the
		/// new wrapper starts with the default debug mode and no event subscribers.
		/// </summary>
		public virtual SocketBase Accept()
		{
			SocketBase newsocket = new SocketBase();

			newsocket.socket = socket.Accept();
			return newsocket;
		}

		/// <summary>
		/// Stores the accepted socket in a wrapper supplied by the caller instead of a new one;
		/// ProxySocket uses this so the accepted connection is a ProxySocket.
		/// </summary>
		internal void Accept(SocketBase newsocket)
		{
			newsocket.socket = socket.Accept();
		}

		public virtual IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return socket.BeginAccept(callback, state);
		}

		public virtual IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
		{
			return socket.BeginConnect(remoteEP, callback, state);
		}

		public virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return this.socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
		}

		public virtual IAsyncResult BeginReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP, AsyncCallback callback, object state)
		{
			return this.socket.BeginReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP, callback, state);
		}

		public virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return this.socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
		}

		public virtual IAsyncResult BeginSendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP, AsyncCallback callback, object state)
		{
			return this.socket.BeginSendTo(buffer, offset, size, socketFlags, remoteEP, callback, state);
		}

		public virtual void Bind(EndPoint localEP)
		{
			socket.Bind(localEP);
		}

		public virtual void Close()
		{
			socket.Close();
		}

		/// <summary>
		/// ProxySocket overrides this, and its handshakes call this base version to reach the proxy
		/// itself, so it must stay a plain connect.
		/// </summary>
		public virtual void Connect(EndPoint remoteEP)
		{
			socket.Connect(remoteEP);
		}

		public virtual SocketBase EndAccept(IAsyncResult asyncResult)
		{
			SocketBase newsocket = new SocketBase();
			// Completes an accept begun with BeginAccept; asyncResult must come from this socket's
			// BeginAccept.
			newsocket.socket = socket.EndAccept(asyncResult);

			return newsocket;
		}

		/// <summary>
		/// Asynchronous counterpart of Accept(SocketBase): completes the pending accept and puts
		/// the result in newsocket.
		/// </summary>
		public virtual void EndAccept(IAsyncResult ar, SocketBase newsocket)
		{
			newsocket.socket = this.socket.EndAccept(ar);
		}

		public virtual void EndConnect(IAsyncResult asyncResult)
		{
			socket.EndConnect(asyncResult);
		}

		public virtual int EndReceive(IAsyncResult asyncResult)
		{
			return this.socket.EndReceive(asyncResult);
		}

		public virtual int EndReceiveFrom(IAsyncResult asyncResult, ref EndPoint endPoint)
		{
			return this.socket.EndReceiveFrom(asyncResult, ref endPoint);
		}

		public virtual int EndSend(IAsyncResult asyncResult)
		{
			return this.socket.EndSend(asyncResult);
		}

		public virtual int EndSendTo(IAsyncResult asyncResult)
		{
			return this.socket.EndSendTo(asyncResult);
		}

		public virtual object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
		{
			return this.socket.GetSocketOption(optionLevel, optionName);
		}

		public virtual void GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
		{
			this.socket.GetSocketOption(optionLevel, optionName, optionValue);
		}

		public virtual byte[] GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength)
		{
			return this.socket.GetSocketOption(optionLevel, optionName, optionLength);
		}

		public virtual int IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue)
		{
			return this.socket.IOControl(ioControlCode, optionInValue, optionOutValue);
		}

		/// <summary>
		/// ProxySocket overrides this; in the plain case the backlog passes straight through.
		/// </summary>
		public virtual void Listen(int backlog)
		{
			socket.Listen(backlog);
		}

		public virtual bool Poll(int microSeconds, SelectMode mode)
		{
			return this.socket.Poll(microSeconds, mode);
		}

		public virtual int Receive(byte[] buffer)
		{
			return this.socket.Receive(buffer);
		}

		public virtual int Receive(byte[] buffer, SocketFlags socketFlags)
		{
			return this.socket.Receive(buffer, socketFlags);
		}

		public virtual int Receive(byte[] buffer, int size, SocketFlags socketFlags)
		{
			return this.socket.Receive(buffer, size, socketFlags);
		}

		public virtual int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			return this.socket.Receive(buffer, offset, size, socketFlags);
		}

		public virtual int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP)
		{
			// The three shorter ReceiveFrom overloads route through the virtual five-argument one,
			// so overriding that overload changes all four. For example, ReceiveFrom(buf, ref ep)
			// with a 512-byte buf becomes ReceiveFrom(buf, 0, 512, SocketFlags.None, ref ep).
			return this.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteEP);
		}

		public virtual int ReceiveFrom(byte[] buffer, SocketFlags socketFlags, ref EndPoint remoteEP)
		{
			return this.ReceiveFrom(buffer, 0, buffer.Length, socketFlags, ref remoteEP);
		}

		public virtual int ReceiveFrom(byte[] buffer, int size, SocketFlags socketFlags, ref EndPoint remoteEP)
		{
			return this.ReceiveFrom(buffer, 0, size, socketFlags, ref remoteEP);
		}

		public virtual int ReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP)
		{
			return socket.ReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP);
		}

		public virtual int Send(byte[] buffer)
		{
			// Only this overload goes through the virtual four-argument Send; the two below call
			// the wrapped socket directly, so an override of the four-argument Send does not see
			// their data.
			return this.Send(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public virtual int Send(byte[] buffer, SocketFlags socketFlags)
		{
			return this.socket.Send(buffer, 0, buffer.Length, socketFlags);
		}

		public virtual int Send(byte[] buffer, int size, SocketFlags socketFlags)
		{
			// Sends size bytes starting at index 0 of buffer.
			return this.socket.Send(buffer, 0, size, socketFlags);
		}

		public virtual int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			return this.socket.Send(buffer, offset, size, socketFlags);
		}

		public virtual int SendTo(byte[] buffer, EndPoint remoteEP)
		{
			// All SendTo overloads go straight to the wrapped socket, unlike ReceiveFrom; the
			// shorter ones use offset 0 and, where no size is given, the whole buffer.
			return this.socket.SendTo(buffer, 0, buffer.Length, SocketFlags.None, remoteEP);
		}

		public virtual int SendTo(byte[] buffer, SocketFlags socketFlags, EndPoint remoteEP)
		{
			return this.socket.SendTo(buffer, 0, buffer.Length, socketFlags, remoteEP);
		}

		public virtual int SendTo(byte[] buffer, int size, SocketFlags socketFlags, EndPoint remoteEP)
		{
			return this.socket.SendTo(buffer, 0, size, socketFlags, remoteEP);
		}

		public virtual int SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP)
		{
			return this.socket.SendTo(buffer, offset, size, socketFlags, remoteEP);
		}

		public virtual void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
		{
			this.socket.SetSocketOption(optionLevel, optionName, optionValue);
		}

		public virtual void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
		{
			this.socket.SetSocketOption(optionLevel, optionName, optionValue);
		}

		public virtual void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue)
		{
			this.socket.SetSocketOption(optionLevel, optionName, optionValue);
		}

		public virtual void Shutdown(SocketShutdown how)
		{
			this.socket.Shutdown(how);
		}

		#endregion

		#region Debugging Events

		public delegate void DebugDelegate(string DebugMessage);
		public event DebugDelegate DebugEvent;

		/// <summary>
		/// Delivers a message only when the configured debugMode is at or above the message's mode
		/// in the enum's order, and only if something subscribes to DebugEvent; otherwise the
		/// message is dropped.
		/// </summary>
		internal void LogDebug(string DebugMessage, DebugModes mode)
		{
			// is debugging turned on?
			if (debugMode >= mode)
			{
				// An event with no subscribers is null, hence the check.
				if (DebugEvent != null) DebugEvent(DebugMessage);
			}
		}

		#endregion

		internal void RaiseConnected(int ErrorCode)
		{
			// Same null check; with no subscribers the error code is dropped.
			if (ConnectedEvent != null) ConnectedEvent(ErrorCode);
		}
	}
}
