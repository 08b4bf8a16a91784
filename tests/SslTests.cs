/*
 * Exercises TLS over the library's Socket against the shared server, which requires a client
 * certificate and answers each line reversed. The cases are a handshake with async and partial
 * reads, a protocol the server will not take, TLS inside an HTTP tunnel, and the errors for a
 * missing certificate or store. SslClient allows any protocol and names store MY for the current
 * user, which Servers fills with the generated client certificate.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Weldatia.Net;
using Weldatia.Net.Sockets;
using Xunit;
using Socket = Weldatia.Net.Sockets.Socket;

[Collection("servers")]
public class SslTests
{
	readonly Servers servers;

	public SslTests(Servers servers)
	{
		this.servers = servers;
	}

	static Socket SslClient(string certificate, ProxyTypes type = ProxyTypes.None, EndPoint proxy = null)
	{
		Socket socket = Servers.Client(type, proxy);
		socket.SecureProtocol = SecureSocket.SecureProtocols.ANY;
		// MY is the subfolder where Servers writes client.pem.
		socket.CertificateStoreName = "MY";
		socket.CertStoreFlags = SecureSocket.CertificateStoreFlags.CurrentUser;
		socket.CertificateName = certificate;
		return socket;
	}

	[Fact]
	public void SslClientPresentsCertificateAndCarriesPlaintext()
	{
		List<string> debug = new List<string>();
		using (Socket socket = SslClient("Weldatia Test Client"))
		{
			socket.DebugMode = DebugModes.Verbose;
			socket.DebugEvent += message => debug.Add(message);
			// Verbose debug messages are collected so the connect can be checked for the
			// credentials step.
			socket.EndConnect(socket.BeginConnect(servers.Tls, null, null));
			Assert.Contains("Initializing Credentials", debug);

			byte[] line = Encoding.ASCII.GetBytes("secret line\n");
			Assert.Equal(line.Length, socket.EndSend(socket.BeginSend(line, 0, line.Length, SocketFlags.None, null, null)));
			// Four bytes at a time: records come in parts, and plaintext that does not fit waits.
			byte[] part = new byte[4];
			// The reply to "secret line\n" is 12 bytes. A 4-byte read returns the first 4, and
			// Available must stay above zero while the other 8 are held.
			Assert.Equal(4, socket.EndReceive(socket.BeginReceive(part, 0, 4, SocketFlags.None, null, null)));
			Assert.Equal("enil", Encoding.ASCII.GetString(part));
			Assert.True(socket.Available > 0);
			Assert.Equal(" terces\n", Servers.ReadText(socket, 8));
			// The server prints the verified peer's subject on its output, which Servers gathers
			// into Log.
			Assert.Contains("Peer certificate: CN = Weldatia Test Client", servers.Log);

			// A record that just fills the room asked for, read into the second half of a buffer.
			socket.Send(Encoding.ASCII.GetBytes("correct\n"));
			byte[] buffer = new byte[16];
			// Offset 8 and count 8: "tcerroc\n" is exactly 8 bytes and lands in the second half,
			// leaving the first half zero.
			Assert.Equal(8, socket.Receive(buffer, 8, 8, SocketFlags.None));
			Assert.Equal("tcerroc\n", Encoding.ASCII.GetString(buffer, 8, 8));
			// The following exchange must read only its own reply, showing nothing was left from
			// the previous record.
			Assert.Equal("erom\n", Servers.Exchange(socket, "more\n"));
		}
	}

	[Fact]
	public void SslClientOffersOnlyTheChosenProtocol()
	{
		// The server takes TLS 1.2 and up, so a client held to TLS 1.0 fails the handshake.
		Socket socket = SslClient("Weldatia Test Client");
		// Set after SslClient's ANY, so only TLS 1.0 is offered, and the refusal surfaces as a
		// ProtocolException.
		socket.SecureProtocol = SecureSocket.SecureProtocols.TLS1_CLIENT;
		Assert.Throws<ProtocolException>(() => socket.Connect(servers.Tls));
	}

	[Fact]
	public void SslRunsThroughHttpTunnel()
	{
		// The name differs in case and length from the certificate's CN "Weldatia Test Client";
		// the test expects the handshake still to succeed with it.
		using (Socket socket = SslClient("weldatia test", ProxyTypes.HttpTunnel, servers.Tinyproxy))
		{
			// The tunnel is opened first, then TLS runs inside it. The Tls port is one of the
			// proxy's ConnectPort entries.
			socket.Connect(servers.Tls);
			Assert.Equal("lennut\n", Servers.Exchange(socket, "tunnel\n"));
		}
	}

	[Fact]
	public void MissingStoreOrCertificateThrowsBeforeConnecting()
	{
		// A bare listener gives a reachable target. Pending is false at the end, showing both
		// errors came before any connection was made.
		TcpListener target = new TcpListener(IPAddress.Loopback, 0);
		target.Start();
		Exception missing = Assert.ThrowsAny<Exception>(() => SslClient("Nobody").Connect(target.LocalEndpoint));
		Assert.Equal("Could not find certificate Nobody in store", missing.Message);
		Socket noStore = SslClient("Weldatia Test Client");
		// The store name is changed after SslClient, so the certificate exists but the named store
		// does not.
		noStore.CertificateStoreName = "Missing";
		missing = Assert.ThrowsAny<Exception>(() => noStore.Connect(target.LocalEndpoint));
		Assert.Equal("Could not open certificate store: Missing", missing.Message);
		Assert.False(target.Pending());
		target.Stop();
	}
}
