/*
 * Builds the shared peers once for every test class in the "servers" collection. In-process
 * loopback listeners run on background threads, and external server processes are given ports
 * found free, then probed until they accept. Key pairs made with openssl go into a folder named
 * after the process id. The client certificate and key are joined under MY, and
 * WELDATIA_CERT_STORE is set to that folder. Output from every process is gathered into Log for
 * start failures and assertions. Dispose kills the processes and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Weldatia.Net;
using Weldatia.Net.Sockets;
using Xunit;

/// <summary>
/// The local peers the tests talk to: an echo server, a peer that closes at once and a gateway of
/// the tests' own, and Debian's
/// danted (SOCKS4/5 with BIND), microsocks (SOCKS5 login), tinyproxy (HTTP CONNECT) and openssl
/// s_server (TLS, client certificate required, answering each line reversed), started once for the
/// tests that share them and stopped after them.
/// </summary>
public class Servers : IDisposable
{
	/// <summary>
	/// The process id keeps runs happening at the same time from sharing a folder.
	/// </summary>
	public readonly string Folder = Path.Combine(Path.GetTempPath(), "weldatia-tests-" + Process.GetCurrentProcess().Id);
	public readonly IPEndPoint Echo, Closer, Gateway, Dante, Microsocks, Tinyproxy, Tls;
	/// <summary>
	/// Written by a gateway peer thread and read by tests after Connect returns. Only the last
	/// command received is kept.
	/// </summary>
	public string GatewayCommand;
	/// <summary>
	/// Locked because the output handlers run on other threads while tests read Log.
	/// </summary>
	readonly StringBuilder log = new StringBuilder();
	readonly List<Process> processes = new List<Process>();

	public Servers()
	{
		Directory.CreateDirectory(Path.Combine(Folder, "MY"));
		// Set in the process environment in the fixture's constructor, which xUnit runs before the
		// collection's tests.
		Environment.SetEnvironmentVariable("WELDATIA_CERT_STORE", Folder);
		Echo = Listen(Copy);
		Closer = Listen(peer => peer.Close());
		Gateway = Listen(peer =>
		{
			peer.Send(Encoding.ASCII.GetBytes("220 gateway ready\r\n"));
			string command = "";
			byte[] one = new byte[1];
			while (!command.EndsWith("\r\n") && peer.Receive(one) == 1) command += (char)one[0];
			GatewayCommand = command.TrimEnd();
			peer.Send(Encoding.ASCII.GetBytes("220 connected\r\n"));
			Copy(peer);
		});
		// Each listener from Free is already stopped, so the external server can bind the same
		// port.
		Dante = Free();
		Microsocks = Free();
		Tinyproxy = Free();
		Tls = Free();
		// The socks rule passes connect, bind and bindreply, which the BIND tests need.
		Start("danted", "-f " + Write("danted.conf", "logoutput: stderr\ninternal: 127.0.0.1 port = " + Dante.Port +
			"\nexternal: 127.0.0.1\nclientmethod: none\nsocksmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n" +
			"client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 0.0.0.0/0 to: 0.0.0.0/0 command: connect bind bindreply }\n"), Dante);
		Start("microsocks", "-i 127.0.0.1 -u tester -P secret -p " + Microsocks.Port, Microsocks);
		// ConnectPort lists only the Echo and Tls ports, which is why a tunnel to Dante is
		// refused.
		Start("tinyproxy", "-d -c " + Write("tinyproxy.conf", "Listen 127.0.0.1\nTimeout 20\nPort " + Tinyproxy.Port +
			"\nConnectPort " + Echo.Port + "\nConnectPort " + Tls.Port + "\n"), Tinyproxy);
		foreach (string name in new[] {"client", "server"})
		{
			string cn = name == "client" ? "Weldatia Test Client" : "localhost";
			// WaitForExit makes both key and certificate files exist before they are read below.
			Process.Start("openssl", "req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 2 -subj \"/CN=" + cn +
				"\" -keyout " + Path.Combine(Folder, name + ".key") + " -out " + Path.Combine(Folder, name + ".crt")).WaitForExit();
		}
		// Certificate and key go into one PEM file under MY, the store name the SSL tests open.
		File.WriteAllText(Path.Combine(Folder, "MY", "client.pem"),
			File.ReadAllText(Path.Combine(Folder, "client.crt")) + File.ReadAllText(Path.Combine(Folder, "client.key")));
		// The self-signed client certificate is the only CA file given, so only that certificate
		// verifies, and -Verify 1 makes the server ask for it.
		Start("openssl", "s_server -accept 127.0.0.1:" + Tls.Port + " -rev -Verify 1 -cert " + Path.Combine(Folder, "server.crt") +
			" -key " + Path.Combine(Folder, "server.key") + " -CAfile " + Path.Combine(Folder, "client.crt"), Tls);
	}

	public string Log
	{
		get { lock (log) return log.ToString(); }
	}

	public void Dispose()
	{
		foreach (Process process in processes) process.Kill();
		Directory.Delete(Folder, true);
	}

	/// <summary>
	/// A client Socket that goes through the proxy, if one is given.
	/// </summary>
	public static Weldatia.Net.Sockets.Socket Client(ProxyTypes type = ProxyTypes.None, EndPoint proxy = null, string name = null, string password = null)
	{
		Weldatia.Net.Sockets.Socket socket = new Weldatia.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		socket.ProxyType = type;
		socket.ProxyEndPoint = proxy;
		socket.ProxyLogonName = name;
		socket.ProxyLogonPassword = password;
		return socket;
	}

	/// <summary>
	/// Sends the text and reads back as many bytes.
	/// </summary>
	public static string Exchange(SocketBase socket, string text)
	{
		socket.Send(Encoding.ASCII.GetBytes(text));
		return ReadText(socket, text.Length);
	}

	public static string ReadText(SocketBase socket, int length)
	{
		byte[] buffer = new byte[length];
		// Loops because a receive may return fewer bytes than asked. On 0 it stops early, and the
		// unfilled bytes stay zero: length 4 with the peer closing after "pi" gives "pi\0\0".
		for (int count = 0, n; count < length; count += n)
			if ((n = socket.Receive(buffer, count, length - count, SocketFlags.None)) == 0) break;
		return Encoding.ASCII.GetString(buffer);
	}

	/// <summary>
	/// A loopback endpoint that nothing listens on.
	/// </summary>
	public static IPEndPoint Free()
	{
		// Port 0 makes the system pick a port, which is read back before the listener stops.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
		listener.Stop();
		return endPoint;
	}

	public static IPEndPoint Listen(Action<System.Net.Sockets.Socket> serve)
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// Background threads do not keep the test process alive. Each peer gets its own thread,
		// and a SocketException ends only that peer's handler.
		new Thread(() =>
		{
			while (true)
			{
				System.Net.Sockets.Socket peer = listener.AcceptSocket();
				new Thread(() => { try { serve(peer); } catch (SocketException) { } }) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();
		return (IPEndPoint)listener.LocalEndpoint;
	}

	public static void Copy(System.Net.Sockets.Socket peer)
	{
		byte[] buffer = new byte[4096];
		// Echoes until Receive returns 0 because the peer closed, then closes its side.
		for (int n; (n = peer.Receive(buffer)) > 0; ) peer.Send(buffer, n, SocketFlags.None);
		peer.Close();
	}

	string Write(string name, string text)
	{
		string path = Path.Combine(Folder, name);
		File.WriteAllText(path, text);
		return path;
	}

	/// <summary>
	/// Starts the server and waits until it accepts connections at the endpoint.
	/// </summary>
	void Start(string file, string arguments, IPEndPoint endPoint)
	{
		ProcessStartInfo info = new ProcessStartInfo(file, arguments)
			{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		Process process = Process.Start(info);
		DataReceivedEventHandler keep = (sender, e) => { lock (log) log.AppendLine(e.Data); };
		process.OutputDataReceived += keep;
		process.ErrorDataReceived += keep;
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		processes.Add(process);
		// The first probe comes at once, and later ones follow 100 ms apart. After the 101st
		// failure, about 10 seconds in, it throws with the gathered log.
		for (int tries = 0; ; tries++)
		{
			try
			{
				// The probe connection is closed at once by the using block; only reaching the
				// port matters.
				using (TcpClient probe = new TcpClient()) probe.Connect(endPoint);
				return;
			}
			catch (SocketException)
			{
				if (tries == 100) throw new Exception(file + " did not start: " + Log);
				Thread.Sleep(100);
			}
		}
	}
}

/// <summary>
/// xUnit builds one Servers for all classes marked with Collection("servers") and disposes it after
/// the last of them.
/// </summary>
[CollectionDefinition("servers")]
public class ServersCollection : ICollectionFixture<Servers>
{
}
