/*
 * Opens an IPv4 stream socket, and runs a send-then-read exchange on a raw socket: one command is
 * sent as ASCII bytes, and the first value of the reply is returned as a string.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace Weldatia.Net.Sockets
{
	internal class SocketHelper{
		//Load the Winsock32 Library Methods.
		[ System.Runtime.InteropServices.DllImport("wsock32.dll", EntryPoint="WSAGetLastError") ]
		internal static extern int WSAGetLastError();

		internal SocketHelper(){
		}

		internal static Socket CreateSocket(bool a_blocking){

			// Open a TCP/IP stream socket.
			return new Socket
				(
				AddressFamily.InterNetwork,
				SocketType.Stream,
				ProtocolType.Unspecified
				);
		}

		internal static string SendCommand(string cmd, System.Net.Sockets.Socket soc){
			SocketReader reader = new SocketReader(soc);
			byte[] sarray = System.Text.Encoding.ASCII.GetBytes(cmd);
			int result = soc.Send(sarray, 0, sarray.Length, SocketFlags.None);
			// A result of -1 or 0 counts as failure, so an empty command, which sends zero bytes,
			// also throws. The error code comes from the last Winsock error.
			if(result==-1 || result == 0) throw new System.Net.Sockets.SocketException(WSAGetLastError());	
			return reader.ReadMessage().GetValue(0).ToString();
		}
	}

	internal partial class SocketReader{
		private System.Net.Sockets.Socket socket;
	}
}
