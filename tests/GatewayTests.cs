/*
 * Checks the gateway-style proxy types and the HTTP tunnel against the shared local servers. For
 * User and Site, the test gateway records the one command line the client sends after its
 * greeting; that line must name the target as each InlineData shows, and the gateway then echoes.
 * The tunnel tests echo through the HTTP proxy and through a minimal listener answering HTTP/1.1.
 * A target the proxy does not allow must throw with the expected message.
 */
using System;
using System.Net;
using System.Text;
using Weldatia.Net;
using Xunit;
using Socket = Weldatia.Net.Sockets.Socket;

[Collection("servers")]
public class GatewayTests
{
	readonly Servers servers;

	public GatewayTests(Servers servers)
	{
		this.servers = servers;
	}

	[Theory]
	[InlineData(ProxyTypes.User, "USER tester@127.0.0.1")]
	[InlineData(ProxyTypes.Site, "SITE 127.0.0.1")]
	public void GatewayConnectSendsCommandThenCarriesData(ProxyTypes type, string command)
	{
		Socket socket = Servers.Client(type, servers.Gateway, "tester");
		// Port 21 only appears in the command: the gateway echoes by itself and never connects to
		// it, so nothing has to listen there.
		socket.Connect(new IPEndPoint(IPAddress.Loopback, 21));
		Assert.Equal(command, servers.GatewayCommand);
		Assert.Equal("after the gateway", Servers.Exchange(socket, "after the gateway"));
	}

	[Fact]
	public void HttpTunnelOpensOnHttp200()
	{
		Socket socket = Servers.Client(ProxyTypes.HttpTunnel, servers.Tinyproxy);
		socket.Connect(servers.Echo);
		Assert.Equal("through the tunnel", Servers.Exchange(socket, "through the tunnel"));

		// A proxy that answers in HTTP/1.1 opens the tunnel too; this one echoes what comes after.
		IPEndPoint http11 = Servers.Listen(peer =>
		{
			// A single receive is taken as the whole CONNECT request before the 200 line is sent.
			peer.Receive(new byte[4096]);
			peer.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
			Servers.Copy(peer);
		});
		socket = Servers.Client(ProxyTypes.HttpTunnel, http11);
		socket.Connect(servers.Echo);
		Assert.Equal("through HTTP/1.1", Servers.Exchange(socket, "through HTTP/1.1"));
	}

	[Fact]
	public void HttpTunnelRefusedByProxyThrows()
	{
		Socket socket = Servers.Client(ProxyTypes.HttpTunnel, servers.Tinyproxy);
		// Dante's port is not among the ConnectPort entries the HTTP proxy was started with, so
		// the CONNECT is refused.
		Exception refused = Assert.ThrowsAny<Exception>(() => socket.Connect(servers.Dante));
		Assert.Equal("Could not connect through proxy", refused.Message);
	}
}
