/*
 * Exercises SOCKS4 and SOCKS5 through the shared proxies. CONNECT reaches the echo server with and
 * without a username/password logon. Three failures must throw as expected: an unreachable target,
 * a wrong password and a proxy that closes at once. BIND, where the proxy listens for the client
 * and accepts a peer, is checked twice: on a ProxySocket set up directly, and on a Socket whose
 * proxy field is given a separately bound ProxySocket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Weldatia.Net;
using Weldatia.Net.Sockets;
using Xunit;
using Socket = Weldatia.Net.Sockets.Socket;

[Collection("servers")]
public class SocksTests
{
	readonly Servers servers;

	public SocksTests(Servers servers)
	{
		this.servers = servers;
	}

	[Fact]
	public void Socks4ConnectTunnelsToTarget()
	{
		// SOCKS4 sends "tester" as the user id; it carries no password.
		Socket socket = Servers.Client(ProxyTypes.Socks4, servers.Dante, "tester");
		socket.Connect(servers.Echo);
		Assert.Equal("through socks4", Servers.Exchange(socket, "through socks4"));
	}

	[Fact]
	public void Socks5ConnectTunnelsWithAndWithoutLogin()
	{
		// With no name set, only the no-authentication method is offered.
		Socket open = Servers.Client(ProxyTypes.Socks5, servers.Dante);
		open.Connect(servers.Echo);
		Assert.Equal("no login", Servers.Exchange(open, "no login"));

		Socket login = Servers.Client(ProxyTypes.Socks5, servers.Microsocks, "tester", "secret");
		login.Connect(servers.Echo);
		Assert.Equal("with login", Servers.Exchange(login, "with login"));
	}

	[Fact]
	public void RefusalsAndFailedLoginThrow()
	{
		// Nothing listens on a port from Free, so the proxy's connect fails. SOCKS4 reply code 91
		// means the request was rejected or failed.
		Exception refused = Assert.ThrowsAny<Exception>(() => Servers.Client(ProxyTypes.Socks4, servers.Dante).Connect(Servers.Free()));
		Assert.EndsWith("error: 91", refused.Message);
		refused = Assert.ThrowsAny<Exception>(() => Servers.Client(ProxyTypes.Socks5, servers.Dante).Connect(Servers.Free()));
		Assert.StartsWith("Could not connect to Socks5 Proxy", refused.Message);
		// With a name set, username/password is offered too. This proxy picks it and rejects
		// "wrong", so Socks5Request throws its logon error.
		refused = Assert.ThrowsAny<Exception>(() => Servers.Client(ProxyTypes.Socks5, servers.Microsocks, "tester", "wrong").Connect(servers.Echo));
		Assert.StartsWith("Socks5 Proxy refused the logon", refused.Message);
		// The peer closes at once, so fewer than two bytes come back for the method reply and
		// Socks5Request throws a SocketException.
		Assert.Throws<SocketException>(() => Servers.Client(ProxyTypes.Socks5, servers.Closer).Connect(servers.Echo));
	}

	[Fact]
	public void Socks5BindAcceptsPeerThroughProxySocket()
	{
		ProxySocket listener = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		listener.ProxyType = ProxyTypes.Socks5;
		listener.ProxyEndPoint = servers.Dante;
		// With a proxy set, Bind goes through it; AcceptsPeer then checks that LocalEndPoint is
		// the proxy's listening address.
		listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		AcceptsPeer(listener, () => listener.Accept());
	}

	[Fact]
	public void Socks4BindAcceptsPeerThroughSocket()
	{
		ProxySocket control = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		control.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		Socket listener = Servers.Client(ProxyTypes.Socks4, servers.Dante, "tester");
		// The listener's proxy field is replaced by control, a ProxySocket already bound locally,
		// before its own Bind.
		listener.proxy = control;
		listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		AcceptsPeer(listener, () => listener.Accept());
	}

	static void AcceptsPeer(ProxySocket listener, Func<ProxySocket> accept)
	{
		IPEndPoint proxyListens = (IPEndPoint)listener.LocalEndPoint;
		Assert.Equal(IPAddress.Loopback, proxyListens.Address);
		Assert.NotEqual(((IPEndPoint)listener.ProxyEndPoint).Port, proxyListens.Port);
		ProxySocket peer = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		// Connecting before Listen works here because the proxy has been listening since Bind.
		peer.Connect(proxyListens);
		listener.Listen(1);
		ProxySocket accepted = accept();
		peer.Send(System.Text.Encoding.ASCII.GetBytes("from peer"));
		// Data both ways shows that the accepted socket carries the peer's connection; "from peer"
		// is 9 bytes.
		Assert.Equal("from peer", Servers.ReadText(accepted, 9));
		accepted.Send(System.Text.Encoding.ASCII.GetBytes("to peer"));
		Assert.Equal("to peer", Servers.ReadText(peer, 7));
	}
}
