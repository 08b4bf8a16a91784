namespace Weldatia.Net.Sockets
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;

	public partial class ProxySocket
	{
		/// <summary>
		/// SOCKS4: connects to the proxy and sends VN 4, CD, DSTPORT, DSTIP and the user id
		/// (ProxyLogonName) ended by NUL, on the raw socket; returns the endpoint of the reply.
		/// </summary>
		EndPoint Socks4Request (EndPoint ep, ProxyCommand command)
		{
			IPEndPoint target = (IPEndPoint)ep;
			byte[] user = Encoding.ASCII.GetBytes(_ProxyLogonName ?? "");
			byte[] request = new byte[9 + user.Length];
			request[0] = 4;
			request[1] = (byte)command;
			request[2] = (byte)(target.Port >> 8);
			request[3] = (byte)target.Port;
			target.Address.GetAddressBytes().CopyTo(request, 4);
			user.CopyTo(request, 8);

			ConnectToProxy();
			this.socket.Send(request);
			return Socks4Response(ref ep);
		}

		/// <summary>
		/// SOCKS5: connects to the proxy, offers no authentication, and username/password too when
		/// ProxyLogonName is set, logs on if the proxy picks that, then sends the request for an IPv4
		/// target. Socks5Response reads the reply into boundEndPoint.
		/// </summary>
		int Socks5Request (EndPoint ep, SocksCommand command)
		{
			ConnectToProxy();
			if (_ProxyLogonName == null)
				this.socket.Send(new byte[] {5, 1, (byte)SocksAuthMethod.NoAuth});
			else
				this.socket.Send(new byte[] {5, 2, (byte)SocksAuthMethod.NoAuth, (byte)SocksAuthMethod.UserPassword});
			byte[] reply = new byte[2];
			if (this.socket.Receive(reply, 2, SocketFlags.None) != 2)
				throw new SocketException(SocketHelper.WSAGetLastError());

			if (reply[1] == (byte)SocksAuthMethod.UserPassword)
			{
				byte[] user = Encoding.ASCII.GetBytes(_ProxyLogonName);
				byte[] password = Encoding.ASCII.GetBytes(_ProxyLogonPassword ?? "");
				byte[] logon = new byte[3 + user.Length + password.Length];
				logon[0] = 1;
				logon[1] = (byte)user.Length;
				user.CopyTo(logon, 2);
				logon[2 + user.Length] = (byte)password.Length;
				password.CopyTo(logon, 3 + user.Length);
				this.socket.Send(logon);
				if (this.socket.Receive(reply, 2, SocketFlags.None) != 2)
					throw new SocketException(SocketHelper.WSAGetLastError());
				if (reply[1] != 0)
					throw new Exception ("Socks5 Proxy refused the logon - error: " + reply[1].ToString());
			}
			else if (reply[1] != (byte)SocksAuthMethod.NoAuth)
				throw new Exception ("Socks5 Proxy accepts none of the offered authentication methods");

			IPEndPoint target = (IPEndPoint)ep;
			byte[] request = new byte[10];
			request[0] = 5;
			request[1] = (byte)command;
			request[3] = (byte)SocksAddressType.IPv4;
			target.Address.GetAddressBytes().CopyTo(request, 4);
			request[8] = (byte)(target.Port >> 8);
			request[9] = (byte)target.Port;
			this.socket.Send(request);
			Socks5Response (ref ep);
			return 0;
		}
	}
}
