using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Weldatia.Net;

namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// SecureSocket is a Socket class which can optionally be marshalled
	/// using Microsoft SECURITY.DLL to work as an SSL Client.
	/// </summary>

	public partial class SecureSocket : ProxySocket
	{
		#region Public Methods
		public SecureSocket()
		{
		} //SecureSocket

		public SecureSocket(AddressFamily af, SocketType type, ProtocolType pr)
			: base(af,type,pr)
		{
		} //SecureSocket

		public override int Available
		{
			// Buffered plaintext from an earlier decrypt counts as available, so this can be
			// non-zero while the underlying socket has nothing to read.
			get  {return base.Available + (remainder == null ? 0 : remainder.Length);}
		} //Available

		/// <summary>
		/// Creates the accepted socket as a SecureSocket, so the new connection has the same secure
		/// Receive and Send overrides.
		/// </summary>
		public SecureSocket Accept()
		{
			SecureSocket n = new SecureSocket();
			base.Accept(n);
			return n;
		} //Accept

		internal void Accept(SecureSocket newsocket) 
		{
			base.Accept(newsocket);	
		}

		public SecureSocket EndAccept(IAsyncResult ar)
		{
			SecureSocket newsocket = new SecureSocket() ;
			base.EndAccept(ar, newsocket) ;
			return newsocket ;
		} //EndAccept

		internal void EndAccept(IAsyncResult ar, SecureSocket newsocket) 
		{
			base.EndAccept(ar,newsocket);	
		}

		/// <summary>
		/// Runs the blocking Connect on a delegate thread, so the handshake also happens off the
		/// caller's thread; EndConnect must get this same IAsyncResult back.
		/// </summary>
		public override IAsyncResult BeginConnect (System.Net.EndPoint remoteEP, AsyncCallback callback, object state) 
		{
			ConnectDelegate EndPointConnector = new ConnectDelegate (this.Connect);
			return EndPointConnector.BeginInvoke (remoteEP, callback, state);
		} //BeginConnect

		public override void EndConnect(IAsyncResult ar) 
		{
			System.Runtime.Remoting.Messaging.AsyncResult RemoteAr;
			// The cast is valid only for results made by BeginConnect above; any other
			// IAsyncResult throws InvalidCastException.
			RemoteAr = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
			((ConnectDelegate)RemoteAr.AsyncDelegate).EndInvoke (ar);
		} //EndConnect

		public override void Connect(System.Net.EndPoint EndPoint) {

			// Credentials are loaded before the TCP connect, so a missing store or certificate
			// fails without opening a connection.
			if(SecureProtocol != SecureProtocols.Disabled) SslInitializeCredentials();

			base.Connect(EndPoint);

			if(SecureProtocol != SecureProtocols.Disabled) 
			{
				// The handshake needs the live connection, so it has to come after base.Connect;
				// Receive and Send use sslContext after this point.
				sslContext = MapHostToCredentials(EndPoint);
				SslDoClientHandshake();
			}
			RaiseConnected(0);
		} //Connect

		public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state) 
		{
			ReceiveDelegate deleg = new ReceiveDelegate(Receive);
			return deleg.BeginInvoke(buffer, offset, size,flags, callback,state);
		} //BeginReceive

		public override int EndReceive(IAsyncResult ar) 
		{
			System.Runtime.Remoting.Messaging.AsyncResult RemoteAr;
			RemoteAr = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
			return ((ReceiveDelegate)RemoteAr.AsyncDelegate).EndInvoke (ar);
		} //EndReceive

		public override int Receive(byte[] buffer) 
		{
			return Receive(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public override int Receive ( byte[] buffer, SocketFlags socketFlags) 
		{
			return Receive(buffer, 0, buffer.Length, socketFlags);
		}

		public override int Receive(byte[] buffer, int size, SocketFlags socketFlags) 
		{
			return Receive (buffer, 0, size, socketFlags);
		}

		/// <summary>
		/// Encrypted receive returns decrypted bytes only. Any extra plaintext stays in remainder,
		/// and the next call returns it before reading the socket again.
		/// </summary>
		public override int Receive(byte[] Buffer, int Offset, int Size, SocketFlags flags)
		{
			if(SecureProtocol != SecureProtocols.Disabled)
			{
				// Buffered plaintext is returned with no network read. For example, with 10 bytes
				// buffered and Size = 4, the call returns 4 and keeps 6 for later calls.
				if (remainder != null) 
				{
					int SizeRet;
					byte[] RemainingData;
					// The caller's buffer has room for Size bytes from Offset on.
					if (remainder.Length <= Size) 
					{
						SizeRet = remainder.Length ;
						Array.Copy (remainder, 0, Buffer, Offset, SizeRet) ;
						remainder = null ;
					} 
					else 
					{
						SizeRet = Size ;
						Array.Copy (remainder, 0, Buffer, Offset, SizeRet) ;
						RemainingData = new byte[remainder.Length - SizeRet] ;
						Array.Copy(remainder, SizeRet, RemainingData, 0, RemainingData.Length) ;
						remainder = RemainingData ;
					}
					return SizeRet ;
				}

				int ret = 0; 
				// One network read never takes more ciphertext than the space the caller asked
				// for.
				byte[] cryptData = new byte[Size];
				byte [] readBuff = null ;
				int sizeRead = 0 ;

				//Keep receiving until we have at least 1 byte of data or error
				while(readBuff == null || readBuff.Length == 0) 
				{
	
					// If we didn't decrypt everything last time, throw it back into the 
					// cryptographic hopper
					if (initRead != null && initRead.Length > 1 && ret == 0)
					{
						// A null input with zero length makes SslDecrypt work only on ciphertext
						// left from the previous read in initRead.
						ret = SslDecrypt(null,
							0,
							0,
							ref readBuff);
						// Status25 is allowed to continue the loop instead of being raised, so a
						// read with no full record means another receive.
						if (ret != 0 && ret != (int)SecurityStatus.Status25)
							throw new ProtocolException("Decryption failure " + ret.ToString("x"), ret);
					}
	
					// Read data from a connection associated with Socket object.
					if (readBuff == null || readBuff.Length == 0)
					{
						// This reads straight from the raw socket, skipping the overrides, so the
						// bytes stay raw ciphertext; the flags argument is not used here.
						sizeRead = socket.Receive (cryptData);
						// Decrypt the data we just read
						ret = SslDecrypt(cryptData,
							0,
							sizeRead,
							ref readBuff);
						if (ret != 0 && ret != (int)SecurityStatus.Status25)
							throw new ProtocolException("Decryption failure " + ret.ToString("x"), ret);
					}
	
					// Read until we have error or at least 1 decrypted byte
					if(ret == 0 && (readBuff == null || readBuff.Length >= Size)) break;
				}
	
				// A null result after the loop means no plaintext was produced, and it is reported
				// as 0 bytes.
				if (readBuff == null) return 0 ;
	
				// If decrypt buffer (readBuff.Length) is larger than our Receive(Buffer, Offset, Size) 
				// then setup a remainder buffer to store the remaining data
				// When the decrypted block fits, it is all copied and nothing is kept in
				// remainder.
				if (readBuff.Length <= Size) 
				{
					Array.Copy(readBuff, 0, Buffer, Offset, readBuff.Length) ;
					return readBuff.Length ;
				} 
				else 
				{
					// The overflow beyond the caller's space goes into remainder, and the next
					// Receive returns it first.
					Array.Copy(readBuff, 0, Buffer, Offset, Size) ;
					remainder = new byte[readBuff.Length - Size] ;
					Array.Copy (readBuff, Size, remainder, 0, readBuff.Length - Size) ;
					return Size ;
				}
			}
			else
			{
				// With SSL disabled, the call passes straight to ProxySocket without changes.
				return base.Receive(Buffer, Offset, Size, flags);
			}
		} //Receive
	
		/// <summary>
		/// Datagram calls always skip the SSL layer, even when SecureProtocol is enabled.
		/// </summary>
		public override int ReceiveFrom(byte[] buffer, int index, int request, SocketFlags flags, ref EndPoint remoteEP)
		{
			return base.ReceiveFrom (buffer, index, request, flags, ref remoteEP);
		}

		public override IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state) {
			SendDelegate deleg = new SendDelegate (Send);
			return deleg.BeginInvoke(buffer, offset, size, flags, callback, state);
		} //BeginSend

		public override int EndSend(IAsyncResult ar) 
		{
			System.Runtime.Remoting.Messaging.AsyncResult RemoteAr;
			RemoteAr = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
			return ((SendDelegate)RemoteAr.AsyncDelegate).EndInvoke (ar);
		} //EndSend

		public override int Send(byte[] buffer) 
		{
			return Send(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public override int Send(byte[] buffer, SocketFlags socketFlags) 
		{
			return Send(buffer, 0, buffer.Length, socketFlags);
		}

		public override int Send(byte[] buffer, int size, SocketFlags socketFlags)
		{
			return Send (buffer, 0, size, socketFlags);
		}

		/// <summary>
		/// When SSL is on, the whole Send goes through SslEncode, which gives the return value.
		/// </summary>
		public override int Send(byte[] buffer, int index, int size, SocketFlags flags)
		{
			if(SecureProtocol != SecureProtocols.Disabled)
				return SslEncode(buffer, index, size, flags);
			else 
				return base.Send (buffer, index, size, flags); 
		}

		public override int SendTo(byte[] buffer, int index, int size, SocketFlags flags, EndPoint remoteEP)
		{
			return base.SendTo(buffer, index, size, flags, remoteEP);
		}
		#endregion

		#region Initialize
		/// <summary>
		/// The store is opened by name and location, the certificate is found, and a credentials
		/// handle is derived; each step throws if it fails, so Connect does not go on
		/// half-initialized.
		/// </summary>
		private void SslInitializeCredentials()
		{
			
			this.LogDebug("Initializing Credentials", DebugModes.Verbose);
			//Certificate store contains the collection of certificates

			// open the certificate store
			x509Store = new CertificateStore();
			if( x509Store.Open(certName, certFlags) == false ) 
				throw new Exception("Could not open certificate store: " + certName);

			//first, find the certificate in the store
			x509SecureCert = x509Store.CertFindCertificateInStore(CertificateEncodingTypes.CryptAsnEncodng, sslCertName);
			if( x509SecureCert == IntPtr.Zero ) 
				throw new Exception("Could not find certificate " + sslCertName + " in store");

			//Next, credentials (we can use the same cred handle across connections!)
			//If we are a client, we can just use the cert to derive credentials
			secureCredentials = new SecureCredentials(x509SecureCert, SecureProtocol);
			sslCredentials = secureCredentials.AcquireCredentialsHandle();
			// A zero handle means the credentials could not be acquired.
			if(sslCredentials == 0) throw new Exception("Could not acquire credentials handle");
		}
		#endregion

		#region Special

		public enum CertificateEncodingTypes : int
		{
			Pkcs7AsnEncoding       = 0x00010000,     // PKCS#7
			Pkcs7NdrEncoding       = 0x00020000,
			X509AsnEncoding        = 0x00000001,     // X.509
			X509NdrEncoding        = 0x00000002,
			/// <summary>
			/// The value matches X509AsnEncoding; the two names stand for the same encoding bit.
			/// </summary>
			CryptAsnEncodng        = 0x00000001,     // CMSG
			CryptNdrEncoding       = 0x00000002
		} //CertificateEncodingType

		public enum CertificateStoreFlags: int
		{
			/// <summary>
			/// These are the store-location values passed to CertificateStore.Open; each one is a
			/// multiple of 65536.
			/// </summary>
			CurrentUser           = 65536,
			LocalMachine          = 131072,
			CurrentService        = 262144,
			Services              = 327680,
			Users                 = 393216,
			CurrentUserGroupPolicy = 458752,
			LocalMachineGroupPolicy = 524288,
			LocalMachineEnterprise = 589824
		}

		internal delegate void ConnectDelegate(EndPoint EndPoint);
		public delegate int SendDelegate (byte[] buffer, int index, int size, SocketFlags flags);
		public delegate int ReceiveDelegate (byte[] Buffer, int Offset, int Size, SocketFlags flags);

		/// <summary>
		/// Disabled is 0x7fffffff, outside the flag bits, so Receive and Send test for it as a
		/// separate mode instead of as a protocol mask.
		/// </summary>
		public enum SecureProtocols: int
		{
			UNI_CLIENT            = unchecked((int)0x80000000),

			SSL2_CLIENT           = 0x00000008,
			SSL3_CLIENT           = 0x00000020,
			TLS1_CLIENT           = 0x00000080,
			/// <summary>
			/// This is the bitwise OR of SSL3_CLIENT and TLS1_CLIENT.
			/// </summary>
			SSL3TLS1_CLIENTS      = 0x000000A0,

			ANY                   = 0x00000000,

			Disabled              = 0x7fffffff
		} //SecureProtocols

		private Int64 sslCredentials = 0; // really a handle
		private SecureCredentials secureCredentials ; // SSL credentials
		private CertificateStore x509Store ; // Certificate store container
		/// <summary>
		/// Points into the opened store; it is not freed on its own and is valid only while
		/// x509Store stays open.
		/// </summary>
		private IntPtr x509SecureCert ; //CertPointer, just a pointer, don't delete
		private Int64 sslContext ; // Really a SECURITY_HANDLE

		/// <summary>
		/// Certificate name to use as the identity of this connection
		/// </summary>
		private string sslCertName = null ;
		/// <summary>
		/// Holds decrypted bytes that did not fit the caller's buffer, and is returned first on the
		/// next Receive.
		/// </summary>
		private byte[] remainder = null ;
		private byte[] initRead = null ;

		/// <summary>
		/// Specifies to use machine or user certificate store
		/// </summary>
		private CertificateStoreFlags certFlags = CertificateStoreFlags.CurrentUser ; 

		/// <summary>
		/// Name of certificate collection, other examples are "AddressBook", "AuthRoot", "CA", "Disallowed", "My", "Root", "Trust", etc
		/// </summary>
		private string certName = "MY" ;

		/// <summary>
		/// Disabled indicates to not use SSL layer
		/// </summary>
		private SecureProtocols sslProtocolLayer = SecureProtocols.Disabled ; 

		private const int proto_socks4 = 4 ;
		private const int proto_https = 89 ;

		public SecureProtocols SecureProtocol {
			get{return sslProtocolLayer;}
			set{sslProtocolLayer = value;}
		}

		public override EndPoint LocalEndPoint 
		{
			get{return base.LocalEndPoint;}
		}


		public CertificateStoreFlags CertStoreFlags {
			get{return certFlags;}
			set{certFlags = value;}
		}

		public string CertificateStoreName {
			get{return certName;}
			set{certName = value;}
		}

		public string CertificateName {
			get{return sslCertName;}
			set{sslCertName = value;}
		}

		#endregion
	} //SecureSocket

	#region Buffer
	/// <summary>A helper class used in handling SSL authentication buffers.</summary>
	internal struct SecurityBufferDescriptor
	{
		public static int Size = Marshal.SizeOf(typeof(SecurityBufferDescriptor));

		//SecBufferDesc
		public int Version;			// Version number
		public int Count;			// Number of buffers
		public IntPtr Pointer;			// Pointer to array of buffers

		public SecurityBuffer[] ReadBuffers()
		{
			var buffs = new SecurityBuffer[Count];
			for (var i = 0; i < Count; i++)
			{
				// Addresses come from Pointer.ToInt64(), so they hold in a 64-bit process; the
				// stride is one native buffer's size.
				buffs[i] = new SecurityBuffer(new IntPtr(Pointer.ToInt64() + (NativeSecurityBuffer.Size * i)));
			}
			return buffs;
		}
	} // SecurityBufferDescriptor

	//SecBuffer
	/// <summary>A helper class wrapper for the SSL authentication buffers structure</summary>
	internal struct NativeSecurityBuffer
	{
		public static int Size = Marshal.SizeOf(typeof(NativeSecurityBuffer));
		public int ByteCount ;			//Size of the buffer, in bytes
		public int BufferType ;			//Type of the buffer
		public IntPtr Buffer;			//Pointer to the buffer
	}

	/// <summary>Managed copy of an SSL authentication buffer</summary>
	internal partial class SecurityBuffer
	{
		public int offset;
		public int size;
		public byte[] Data;
		public int type;
	}
	#endregion
}
