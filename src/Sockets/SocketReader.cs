namespace Weldatia.Net.Sockets
{
	using System.Collections;
	using System.Text;

	/// <summary>
	/// Reads a proxy's or server's reply, line by line, from the raw socket.
	/// </summary>
	internal partial class SocketReader
	{
		public SocketReader(System.Net.Sockets.Socket socket)
		{
			this.socket = socket;
		}

		/// <summary>
		/// Receives until at least one whole line has come and no partial one is left, or the peer
		/// closes, and returns the whole lines in order (none when the peer closed first). A reply
		/// that arrives whole is read in one receive, so nothing after it is taken.
		/// </summary>
		public System.Array ReadRemoteHostReply()
		{
			LineBuffer lines = new LineBuffer();
			ArrayList reply = new ArrayList();
			byte[] buffer = new byte[4096];
			string received = "";
			while (reply.Count == 0 || !received.EndsWith(lines.Terminator))
			{
				int count = socket.Receive(buffer);
				if (count == 0) break;
				string text = Encoding.ASCII.GetString(buffer, 0, count);
				received += text;
				lines.Append(text);
				for (string line = lines.ReadLine(); line != null; line = lines.ReadLine())
					reply.Add(line);
			}
			return reply.ToArray(typeof(string));
		}

		public System.Array ReadMessage()
		{
			return ReadRemoteHostReply();
		}
	}
}
