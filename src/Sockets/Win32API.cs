/*
 * Binds the Windows SSPI functions in security.dll and declares the structures and codes passed
 * through them, covering credential acquisition, the client handshake, stream size queries, and
 * message encryption and decryption. Handles cross the boundary as Int64 values passed by
 * reference, and buffer lists travel as SecurityBufferDescriptor records.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Weldatia.Net;

namespace Weldatia.Net.Sockets
{
	#region Win API Classes / Structures
	/// <summary>
	/// This structure provides security handle which will be used by SSPI functions
	/// </summary>
	internal struct SecurityHandle{
		/// <summary>
		/// An int followed by a pointer-sized value. With padding, the struct's size differs
		/// between 32-bit and 64-bit processes.
		/// </summary>
		int dwUpper ;
		IntPtr dwLower ;
	} // SecurityHandle

	internal enum HandshakeState : int
	{
		Initial        = 0,
		ClientHello    = 1,
		ServerHello    = 2,
		Certificate    = 3,
		KeyExchange    = 4,
		Finished       = 5,
		Established    = 6,
		Closed         = 7
	}

	/// <summary>
	/// Each member is a single bit, so requirements are combined with bitwise OR into one
	/// fContextReq value. For example, Confidentiality | Stream gives 16 + 32768 = 32784.
	/// </summary>
	internal enum ContextRequirements : int
	{
		Delegate               = 1,
		Mutual                 = 2,
		ReplayDetect           = 4,
		SequenceDetect         = 8,
		Confidentiality        = 16,
		UseSessionKey          = 32,
		PromptForCredentials   = 64,
		UseSuppliedCredentials = 128,
		AllocateMemory         = 256,
		UseDceStyle            = 512,
		Datagram               = 1024,
		Connection             = 2048,
		Reserved4096           = 4096,
		ExtendedError          = 16384,
		Stream                 = 32768,
		Integrity              = 65536,
		Reserved131072         = 131072,
		Reserved262144         = 262144
	}

	internal enum DecryptOptions : int
	{
		Verify = 16,
		None   = 0
	}

	internal enum SecurityStatus : int
	{
		Status01 = -2146893056,
		Status02 = -2146893055,
		Status03 = -2146893054,
		Status04 = -2146893053,
		Status05 = -2146893052,
		Status06 = -2146893051,
		Status07 = -2146893050,
		Status08 = -2146893049,
		Status09 = -2146893048,
		Status10 = -2146893047,
		Status11 = -2146893046,
		Status12 = -2146893045,
		Status13 = -2146893044,
		Status14 = -2146893043,
		Status15 = -2146893042,
		Status16 = -2146893041,
		Status17 = -2146893040,
		Status18 = -2146893039,
		Status19 = 590610,
		Status20 = 590611,
		Status21 = 590612,
		Status22 = 590613,
		Status23 = -2146893034,
		Status24 = -2146893033,
		/// <summary>
		/// SecureSocket.Receive does not throw on this code. Any other nonzero result from its
		/// decrypt step becomes a ProtocolException.
		/// </summary>
		Status25 = -2146893032,
		Status26 = -2146893024,
		Status27 = -2146893023,
		Status28 = 590624,
		Status29 = 590625,
		Status30 = -2146893022
	}
	
	internal class SecurityNativeMethods
	{
		public SecurityNativeMethods(){}
		
		// SSPI DLL Functions

		[DllImport("security.dll",EntryPoint="AcquireCredentialsHandle", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)]
		internal static extern int AcquireCredentialsHandle([In][MarshalAs(UnmanagedType.LPWStr)]string PrincipalName, [In][MarshalAs(UnmanagedType.LPWStr)]string PackageName, [In]int fCredentialUse, [In]int PAuthenticationId, [In]ref SchannelCredentials pAuthData, [In]int pGetKeyFn, [In]int pvGetKeyArgument, [In][Out]ref Int64 phCredential, [In][Out]ref Int64 ptsExpiry);
			 
		/// <summary>
		/// Passes an existing context and an input buffer list by reference, the form a call needs
		/// once a context already exists.
		/// </summary>
		[DllImport("security.dll", EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Unicode, SetLastError=true)]
		internal static extern int InitializeSecurityContextW([In]ref Int64 phCredential, [In]ref Int64 phContext, [In][MarshalAs(UnmanagedType.LPWStr)]string pszTargetName, [In]int fContextReq, [In]int Reserved1, [In]int TargetDataRep, [In]ref SecurityBufferDescriptor pInput, [In]int Reserved2, [In][Out]ref Int64 phNewContext, [In][Out]ref SecurityBufferDescriptor pOutput, [In][Out]ref int contextAttr, [In][Out]ref Int64 ptsExpiry);

		/// <summary>
		/// Uses the same entry point, but phContext and pInput are plain ints, so a caller can pass
		/// 0 when no context or input exists yet, as on the first call of a handshake.
		/// </summary>
		[DllImport("security.dll", EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Unicode, SetLastError=true)]
		internal static extern int InitializeSecurityContextW([In]ref Int64 phCredential, [In]int phContext, [In][MarshalAs(UnmanagedType.LPWStr)]string pszTargetName, [In]int fContextReq, [In]int Reserved1, [In]int TargetDataRep, [In]int pInput, [In]int Reserved2, [In][Out]ref Int64 phNewContext, [In][Out]ref SecurityBufferDescriptor pOutput, [In][Out]ref int contextAttr, [In][Out]ref Int64 ptsExpiry);

		/// <summary>
		/// Releases memory that the security package allocated for a returned buffer.
		/// </summary>
		[DllImport("security.dll",EntryPoint="FreeContextBuffer", SetLastError=true)]
		internal static extern int FreeContextBuffer(IntPtr contextBuffer);
		
		/// <summary>
		/// The same export is bound twice: this form fills a StreamSizes record, and
		/// QueryContextAttributes2 fills a ContextBufferInfo, so the ulAttribute passed must match
		/// the struct given.
		/// </summary>
		[DllImport("security.dll",EntryPoint="QueryContextAttributes", SetLastError=true)]
		internal static extern int QueryContextAttributes([In]ref Int64 phContext,[In] int ulAttribute, [In]ref StreamSizes pBuffer);

		[DllImport("security.dll",EntryPoint="QueryContextAttributes", SetLastError=true)]
		internal static extern int QueryContextAttributes2([In]ref Int64 phContext,[In] int ulAttribute, [In]ref ContextBufferInfo pBuffer);
		
		[DllImport("security.dll",EntryPoint="EncryptMessage")]
		internal static extern int EncryptMessage([In]ref Int64 phContext,[In] int fQOP, [In]ref SecurityBufferDescriptor pMessage, [In]int MessageSeqNo);
			
		/// <summary>
		/// Decrypts in place the buffers that pMessage lists, and rewrites their types so the
		/// caller can find the plaintext and any extra unread data.
		/// </summary>
		[DllImport("security.dll",EntryPoint="DecryptMessage")]
		internal static extern int DecryptMessage([In]ref Int64 phContext, [In]ref SecurityBufferDescriptor pMessage, [In]int MessageSeqNo, [In]int pfQOP);

		/// <summary>
		/// The field order mirrors the native record QueryContextAttributes writes. Reordering
		/// these fields would misplace the values.
		/// </summary>
		internal struct StreamSizes
		{
			internal int HeaderSize;
			internal int TrailerSize;
			internal int MaximumMessageSize;
			internal int BufferCount;
			internal int BlockSize;
		}

		internal struct ContextBufferInfo
		{
			internal IntPtr Pointer;
			internal int Length;
		}

	} // SecurityNativeMethods
	#endregion
}
