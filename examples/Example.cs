// Connects to HOST PORT, optionally through a proxy and over SSL, sends LINE and prints what comes back.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Weldatia.Net;
using Weldatia.Net.Sockets;

class Example
{
	static int Main(string[] args)
	{
		// Three positional arguments are required: HOST, PORT and LINE. Options are read from
		// index 3 on, and exit code 2 signals a usage error.
		if (args.Length < 3)
		{
			Console.Error.WriteLine("usage: Example HOST PORT LINE [--proxy TYPE HOST:PORT [NAME [PASSWORD]]] [--ssl CERTIFICATE]");
			Console.Error.WriteLine("  TYPE: Socks4, Socks5, Open, Proxy, Site, User or HttpTunnel; CERTIFICATE: a subject in the store MY");
			return 2;
		}
		Weldatia.Net.Sockets.Socket socket = new Weldatia.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		// Each option advances i past the values it consumes, so the loop resumes at the next
		// option. An argument matching neither option is passed over.
		for (int i = 3; i < args.Length; i++)
		{
			if (args[i] == "--proxy")
			{
				socket.ProxyType = (ProxyTypes)Enum.Parse(typeof(ProxyTypes), args[++i], true);
				string[] proxy = args[++i].Split(':');
				socket.ProxyEndPoint = EndPointOf(proxy[0], proxy[1]);
				// The name and password are optional. An argument that starts with "--" begins the
				// next option instead, so "--proxy Socks5 h:1080 --ssl C" sets neither.
				if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) socket.ProxyLogonName = args[++i];
				if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) socket.ProxyLogonPassword = args[++i];
			}
			else if (args[i] == "--ssl")
			{
				socket.SecureProtocol = SecureSocket.SecureProtocols.ANY;
				socket.CertificateName = args[++i];
			}
		}
		socket.Connect(EndPointOf(args[0], args[1]));
		socket.Send(Encoding.UTF8.GetBytes(args[2] + "\n"));

		StringBuilder reply = new StringBuilder();
		byte[] buffer = new byte[4096];
		int count;
		// Stops once the text gathered so far ends in a newline, or when Receive returns 0 because
		// the peer closed.
		while (!reply.ToString().EndsWith("\n") && (count = socket.Receive(buffer)) > 0)
			reply.Append(Encoding.UTF8.GetString(buffer, 0, count));
		Console.Write(reply);
		socket.Close();
		return 0;
	}

	static IPEndPoint EndPointOf(string host, string port)
	{
		// Only an IPv4 address fits the InterNetwork socket. Array.Find gives null when the host
		// resolves to none.
		IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
		return new IPEndPoint(address, int.Parse(port));
	}
}
