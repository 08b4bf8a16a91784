using System;
using System.Net.Sockets;
namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// Secure socket that can carry an owner object.
	/// </summary>
	public class Socket: SecureSocket
	{
		/// <summary>
		/// Kept only for the caller's use; this class never reads it.
		/// </summary>
		private object ownerObj;

		private void Init() {
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public Socket() {
			Init();
		}

		public Socket(AddressFamily af, SocketType type, ProtocolType pr) : base(af,type,pr) {
			Init();
		}

		/// <summary>
		/// Called to create a new Acceptance socket from within. 
		/// </summary>
		public Socket Accept() {				
			// Uses SecureSocket.Accept(SecureSocket) so that the accepted connection comes back as
			// this derived type.
			Socket n = new Socket();
			Accept(n);
			return n;
		}

		/// <summary>
		/// Builds the accepted socket as this derived type, like Accept above, but for the
		/// asynchronous path.
		/// </summary>
		public Socket EndAccept(IAsyncResult ar) {
			Socket n = new Socket();
			EndAccept(ar, n);
			return n;
		}

		/// <summary>
		/// Objectowner is useful within a server application, where to user
		/// may want to store related information in this object.
		/// </summary>
		public object Owner{
			get{return ownerObj;}
			set{ownerObj = value;}
		}
	}
}
