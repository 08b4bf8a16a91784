namespace Weldatia.Net.Sockets
{
	using System;
	using System.Text;
	using System.Net;
	using System.Net.Sockets;

	public partial class ProxySocket : SocketBase, IProxy
	{
		#region Member Variables

		/// <summary>
		/// Selects how Connect, Bind, Listen and Accept behave; None falls through to the plain
		/// socket calls.
		/// </summary>
		private ProxyTypes _ProxyType = ProxyTypes.None;
		internal EndPoint proxyAddress;
		string _ProxyLogonName;
		string _ProxyLogonPassword;
		/// <summary>
		/// SOCKS4 Bind takes its local port from this socket, so it must be set before that Bind or
		/// the call throws.
		/// </summary>
		internal ProxySocket upstreamSocket;

		// endpoint reported by the socks proxy
		internal EndPoint boundEndPoint;

		#endregion

		#region Constructors

		public ProxySocket()
		{
			ProxyType = ProxyTypes.None;
		}

		public ProxySocket(AddressFamily af, SocketType type, ProtocolType pr) : base(af, type, pr)
		{
			ProxyType = ProxyTypes.None;
		}

		/// <summary>
		/// For SOCKS types the proxy settings are copied and n carries this connection, which the
		/// proxy has handed the peer. Other types accept locally into n.
		/// </summary>
		internal void Accept(ProxySocket n)
		{
			n.proxyAddress = this.proxyAddress;
			n.ProxyLogonName = this.ProxyLogonName;
			n.ProxyLogonPassword = this.ProxyLogonPassword;
			n.ProxyType = this.ProxyType;

			switch(_ProxyType)
			{
				case ProxyTypes.Socks4:
				case ProxyTypes.Socks5:
					n.socket = this.socket;
					break;
				default:
					base.Accept(n);
					break;
			}
		}

		#endregion

		#region Instance Methods

		/// <summary>
		/// Under SOCKS the accepted connection is this same socket: no new socket is made and no
		/// settings are copied. Other types accept locally and copy the proxy settings to the new
		/// wrapper.
		/// </summary>
		public virtual new ProxySocket Accept()
		{
			if ((_ProxyType == ProxyTypes.Socks4) || (_ProxyType == ProxyTypes.Socks5)) return this;

			ProxySocket n = new ProxySocket();
			base.Accept(n);
			n.proxyAddress = this.proxyAddress;
			n.ProxyLogonName = this.ProxyLogonName;
			n.ProxyLogonPassword = this.ProxyLogonPassword;
			n.ProxyType = this.ProxyType;
			return n;
		}

		public new ProxySocket EndAccept(IAsyncResult ar)
		{
			if ((_ProxyType == ProxyTypes.Socks4) || (_ProxyType == ProxyTypes.Socks5)) return this;

			ProxySocket n = new ProxySocket();
			base.EndAccept(ar, n);
			n.proxyAddress = this.proxyAddress;
			n.ProxyLogonName = this.ProxyLogonName;
			n.ProxyLogonPassword = this.ProxyLogonPassword;
			n.ProxyType = this.ProxyType;
			return n;
		}

		/// <summary>
		/// For SOCKS types this returns without touching newsocket.
		/// </summary>
		internal void EndAccept(IAsyncResult ar, ProxySocket newsocket)
		{ 
			if ((_ProxyType == ProxyTypes.Socks4) || (_ProxyType == ProxyTypes.Socks5)) return; 

			base.EndAccept(ar, newsocket);
			newsocket.proxyAddress = this.proxyAddress;
			newsocket.ProxyLogonName = this.ProxyLogonName;
			newsocket.ProxyLogonPassword= this.ProxyLogonPassword;
			newsocket.ProxyType = this.ProxyType;
		}

		/// <summary>
		/// Returns 0 except under SOCKS5, where the result of the SOCKS5 bind request is passed
		/// back. The gateway types throw.
		/// </summary>
		public int Bind (EndPoint ep)
		{
			switch(_ProxyType)
			{
				case ProxyTypes.Open:	
				case ProxyTypes.Pipe:
				case ProxyTypes.Proxy:
				case ProxyTypes.Site:
				case ProxyTypes.User:
				{
					throw new Exception("Selected ProxyType does not support non-passive connections", null);
				}
				// SOCKS4 overwrites the port of the caller's endpoint with the local port of
				// upstreamSocket before binding, so ep must be an IPEndPoint.
				case ProxyTypes.Socks4:	
				{
					((IPEndPoint)ep).Port = ((IPEndPoint)upstreamSocket.LocalEndPoint).Port;
					// The endpoint reported by the proxy is kept so that LocalEndPoint can return
					// it.
					boundEndPoint = Socks4Request (ep, ProxyCommand.Bind);
					return 0;	
				}
				case ProxyTypes.Socks5:	
				{
					return Socks5Request (ep, SocksCommand.Bind);	
				}
				default:
				{
					base.Bind (ep);
					return 0;
				}
			}
		}

		/// <summary>
		/// Gateway types send a one-line command naming the target, SOCKS types send a connect
		/// request, and HttpTunnel issues CONNECT. Pipe has no case here, so it connects directly
		/// like None.
		/// </summary>
		public override void Connect(EndPoint ep)
		{
			switch (_ProxyType)
			{
				case (ProxyTypes.Open):
				{
					GatewayConnect (ep, "OPEN");	
					break;
				}
				case (ProxyTypes.Proxy):
				{
					GatewayConnect (ep, "PROXY");
					break;
				}
				case (ProxyTypes.Site):
				{
					GatewayConnect (ep, "SITE");
					break;
				}
				case (ProxyTypes.User):
				{
					GatewayConnect (ep, "USER");
					break;
				}
				case (ProxyTypes.Socks4):
				{
					Socks4Request (ep, ProxyCommand.Connect);
					break;
				}
				case (ProxyTypes.Socks5):
				{
					Socks5Request (ep, SocksCommand.Connect);
					break;
				}
				case ProxyTypes.HttpTunnel:
				{
					HttpTunnel (ep);
					break;
				}
				default:
				{
					base.Connect(ep);
					break;
				}
			}
		}

		/// <summary>
		/// Under SOCKS only the proxy's second reply is read: the peer has connected. After the
		/// switch, base.Listen(0) runs for the other proxy types; None listens with the backlog n.
		/// </summary>
		public override void Listen(int n)
		{
			switch (_ProxyType)
			{
				case (ProxyTypes.None):
				{
					base.Listen(n);
					return;
				}
				case (ProxyTypes.Socks4):
				{
					EndPoint ep = null;
					Socks4Response (ref ep);
					return;
				}
				case (ProxyTypes.Socks5):
				{
					Socks5PeerReply (n);
					return;
				}
			}
			base.Listen(0);
		}

		/// <summary>
		/// n is not used. Reads the second SOCKS5 reply, which the proxy sends once the peer has
		/// connected; Socks5Response stores the peer's address in boundEndPoint.
		/// </summary>
		int Socks5PeerReply (int n)
		{
			EndPoint ep = new IPEndPoint (IPAddress.Any, 0);

			Socks5Response (ref ep);

			return 0;
		}

		private int HttpTunnel (EndPoint ep)
		{
			base.Connect (proxyAddress);

			string request = "CONNECT " + ep.ToString() + " HTTP/1.0\r\n\r\n";

			socket.Send(Encoding.ASCII.GetBytes(request));

			SocketReader respHeader = new SocketReader(socket);
			System.Array buffer = respHeader.ReadRemoteHostReply();

			// Success needs at least one reply line, and the first must contain "HTTP/1.0 200" or
			// "HTTP/1.1 200"; anything else throws.
			if ((buffer.Length > 0) && System.Text.RegularExpressions.Regex.IsMatch((string)buffer.GetValue(0), "HTTP/1\\.[01] 200"))
				// tunneling connection OK
				return 0;
			else
				throw new Exception("Could not connect through proxy");
		}

		#region Socks

		int GatewayConnect (EndPoint ep, string command)
		{
			string message;
			
			base.Connect (proxyAddress);

			// get the data
			SocketReader respHeader = new SocketReader(socket);
			System.Array recheader = respHeader.ReadRemoteHostReply();

			// The greeting must have at least one line; only its arrival matters, the text is not
			// looked at.
			string header = recheader.GetValue(0).ToString();

			// proxy welcome message
			if (_ProxyType == ProxyTypes.User)
				message = command + " " + _ProxyLogonName + "@" + ((IPEndPoint)ep).Address + "\r\n";
			else
				message = command + " " + ((IPEndPoint)ep).Address + "\r\n";
	
			// write a welcome
			byte[] encbuffer = Encoding.ASCII.GetBytes(message);
			// A send count of 0 or -1 is reported as a SocketException carrying the last Winsock
			// error.
			int bcnt = base.Send(encbuffer, 0, encbuffer.Length, SocketFlags.None);

			// did we send the welcome?
			if ((bcnt == -1) || (bcnt == 0)) throw new SocketException(SocketHelper.WSAGetLastError());

			// get the data
			recheader = respHeader.ReadRemoteHostReply();

			// The reply to the command is read but not inspected; 0 is returned whenever nothing
			// threw.
			return 0;
		}

		/// <summary>
		/// Reads the fixed 8-byte SOCKS4 reply; a short read or a status byte other than 0x5a
		/// throws. ep is not used.
		/// </summary>
		private IPEndPoint Socks4Response (ref EndPoint ep)
		{
			byte[] buffer = new byte[8];
			if (this.socket.Receive(buffer, 8, SocketFlags.None) != 8)
				throw new SocketException(SocketHelper.WSAGetLastError());
			if (buffer[1] != 0x5a) 
				throw new Exception ("Could not connect to Socks5 Proxy - error: " + buffer[1].ToString());

			// Bytes 4..7 are in network order, and the long constructor wants the first octet in
			// the low byte. Bytes 192,168,1,10 give 0x0A01A8C0, i.e. 192.168.1.10.
			int address = (buffer[7]<<24)+(buffer[6]<<16)+(buffer[5]<<8)+buffer[4];

			// The port is big-endian: bytes 0x1F,0x90 give 8080.
			return new IPEndPoint (address, (buffer[2]<<8) + buffer[3]);
		}

		void ConnectToProxy ()
		{
			base.Connect(proxyAddress);
		}

		/// <summary>
		/// Reads the 4-byte SOCKS5 reply header, then an address whose length depends on the type
		/// byte. The result goes to boundEndPoint, not ep, and every Receive must return exactly
		/// the requested count or it throws.
		/// </summary>
		void Socks5Response (ref EndPoint ep)
		{
			byte[] buffer = new byte[255];
			if (this.socket.Receive(buffer, 4, SocketFlags.None) != 4)
				throw new SocketException(SocketHelper.WSAGetLastError());
			if (buffer[1] != 0x00) 
				throw new Exception ("Could not connect to Socks5 Proxy - error: " + buffer[1].ToString());

			switch (buffer[3])
			{
				case (byte)SocksAddressType.IPv4:
				{
					// This read overwrites the header from index 0, so bytes 0..3 hold the address
					// and bytes 4..5 the port.
					if (this.socket.Receive(buffer, 6, SocketFlags.None) != 6)
						throw new SocketException(SocketHelper.WSAGetLastError());

					// Same byte order as SOCKS4, with the first octet in the low byte. Port bytes
					// 0x00,0x50 give 80.
					int ipaddr = (buffer[3]<<24);
					ipaddr += (buffer[2]<<16);
					ipaddr += (buffer[1]<<8);
					ipaddr += buffer[0];
					IPAddress ip = new IPAddress (ipaddr);
					this.boundEndPoint = new IPEndPoint (ip, (buffer[4]<<8) + buffer[5]);
					break;
				}
				case (byte)SocksAddressType.DomainName:
				{
					string servername;
					ASCIIEncoding encoder = new ASCIIEncoding();
					// we need one more byte to determine the size of the name
					// then the name and the port
					if (this.socket.Receive(buffer, 1, SocketFlags.None) != 1)
						throw new SocketException(SocketHelper.WSAGetLastError());
					// read + 2 for the port
					int numbytes = buffer[0] + 2;

					// wait for rest of data
					if (this.socket.Receive(buffer, numbytes, SocketFlags.None) !=  numbytes)
						throw new SocketException(SocketHelper.WSAGetLastError());

					// move name to byte
					byte[] name = new byte [numbytes];
					// numbytes counts the name plus two port bytes. A length byte of 9 reads 11
					// bytes: the name in 0..8 and the port in 9..10.
					int loop=0;
					for (;loop<numbytes - 2;loop++)
						name[loop] = buffer[loop];

					// copy port
					int port = (buffer[loop++]<<8);
					port += buffer[loop];
					Char[] carr = encoder.GetChars(name, 0, numbytes - 2);
					servername = new String(carr);
	                // The name is parsed as a literal IP address, so a host name makes Parse
	                // throw.
	                IPAddress ip = IPAddress.Parse(servername);
					this.boundEndPoint = new IPEndPoint(ip, port);
					break;
				}
				case (byte)SocksAddressType.IPv6:
				{
					throw new Exception ("IPv6 address returned by Socks5 Proxy - not supported");
				}
				default:
				{
					throw new Exception ("Invalid address type in Socks5 connect response");
				}
			}
		}


		#endregion

		#endregion

		#region Properties Impl

		/// <summary>
		/// Sets or Gets the type of proxy to use
		/// </summary>
		/// 

		public ProxyTypes ProxyType
		{
			get
			{
				return _ProxyType;
			}
			set
			{
				_ProxyType = value;
			}
		}

		/// <summary>
		/// Sets or Gets the endpoint of the remote IP Address and Port of the proxy we are using
		/// </summary>
		/// 

		public EndPoint ProxyEndPoint
		{
			get
			{
				return proxyAddress;
			}
			set
			{
				proxyAddress = value;
			}
		}

		public string ProxyLogonName
		{
			get
			{
				return _ProxyLogonName;
			}
			set
			{
				_ProxyLogonName = value;
			}
		}

		public string ProxyLogonPassword
		{
			get
			{
				return _ProxyLogonPassword;
			}
			set
			{
				_ProxyLogonPassword = value;
			}
		}

		/// <summary>
		/// For SOCKS types this is the address the proxy reported; it is null until a proxy reply
		/// has been read.
		/// </summary>
		public override EndPoint LocalEndPoint
		{
			get
			{
				switch (this.ProxyType)
				{
					case (ProxyTypes.Socks5):
						return boundEndPoint;
					case (ProxyTypes.Socks4):
						return boundEndPoint;
					default:
						return this.socket.LocalEndPoint;
				}
			}
		}

		public ProxySocket proxy
		{
			get
			{
				return upstreamSocket;
			}
			set
			{
				upstreamSocket = value;
			}
		}

		#endregion
	}
}
