/*
 * Exercises the library's Socket with no proxy. A TCP listener and client exchange data first with
 * blocking calls, then with the Begin/End pairs, and a UDP pair passes one datagram.
 * ConnectedEvent must report code 0 once for each of the two connects. Accept and EndAccept must
 * both return the library's Socket type rather than the framework's. Raw framework sockets then
 * check that the listener still queues connections.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using Socket = Weldatia.Net.Sockets.Socket;

public class DirectTests
{
	[Fact]
	public void ServerAndClientSocketsConnectAndExchangeDataSyncAndAsync()
	{
		Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		// Port 0 lets the system choose a free port, which LocalEndPoint then carries for the
		// clients.
		server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		server.Listen(5);
		int connected = 0;

		Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		client.Owner = "session 1";
		// Only connects reported with code 0 count. The later check expects 2: one from Connect
		// and one from BeginConnect/EndConnect.
		client.ConnectedEvent += code => { if (code == 0) connected++; };
		client.Connect(server.LocalEndPoint);
		Socket accepted = server.Accept();
		Assert.Equal(typeof(Socket), accepted.GetType());
		client.Send(Encoding.ASCII.GetBytes("ping"));
		Assert.Equal("ping", Servers.ReadText(accepted, 4));
		accepted.Send(Encoding.ASCII.GetBytes("pong"));
		Assert.Equal("pong", Servers.ReadText(client, 4));
		Assert.Equal("session 1", client.Owner);

		// The accept is pending while the async client connects, and EndAccept collects it
		// afterwards.
		IAsyncResult accepting = server.BeginAccept(null, null);
		Socket asyncClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		asyncClient.ConnectedEvent += code => { if (code == 0) connected++; };
		asyncClient.EndConnect(asyncClient.BeginConnect(server.LocalEndPoint, null, null));
		Socket asyncAccepted = server.EndAccept(accepting);
		Assert.Equal(typeof(Socket), asyncAccepted.GetType());
		byte[] data = Encoding.ASCII.GetBytes("async data");
		Assert.Equal(data.Length, asyncClient.EndSend(asyncClient.BeginSend(data, 0, data.Length, SocketFlags.None, null, null)));
		byte[] buffer = new byte[data.Length];
		int count = 0;
		// A receive may return fewer bytes than asked, so it repeats at the next offset until all
		// 10 bytes of "async data" are in.
		while (count < data.Length)
			count += asyncAccepted.EndReceive(asyncAccepted.BeginReceive(buffer, count, data.Length - count, SocketFlags.None, null, null));
		Assert.Equal("async data", Encoding.ASCII.GetString(buffer));
		Assert.Equal(2, connected);
		// Listen kept its backlog: two more connections wait to be accepted, neither held back.
		for (int i = 0; i < 2; i++)
		{
			// Non-blocking, so Connect may throw at once while the connection is still in
			// progress. That exception is ignored, and Poll waits up to 500000 microseconds for
			// the socket to become writable.
			System.Net.Sockets.Socket waiting = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false };
			try { waiting.Connect(server.LocalEndPoint); } catch (SocketException) { }
			Assert.True(waiting.Poll(500000, SelectMode.SelectWrite));
		}

		Socket receiver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		receiver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		sender.SendTo(Encoding.ASCII.GetBytes("datagram"), receiver.LocalEndPoint);
		// ReceiveFrom replaces this with the sender's endpoint. The buffer reused here has 10
		// bytes, enough for the 8 of "datagram".
		EndPoint from = new IPEndPoint(IPAddress.Any, 0);
		count = receiver.ReceiveFrom(buffer, ref from);
		Assert.Equal("datagram", Encoding.ASCII.GetString(buffer, 0, count));
	}
}
