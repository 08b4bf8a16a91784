/*
 * Declares the crypt32 functions for opening, searching and closing certificate stores and for
 * freeing certificate contexts. It also adds to CertificateStore a search by string that marshals
 * the string for the native call.
 */
namespace Weldatia.Net.Sockets
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	partial class CertificateStore
	{
		private IntPtr storeHandle;

		public CertificateStore ()
		{
		}

		/// <summary>
		/// The find string is copied into unmanaged UTF-16 memory for the native search, and freed
		/// after it. A zero previous-context pointer starts the search at the first certificate.
		/// </summary>
		public IntPtr CertFindCertificateInStore (SecureSocket.CertificateEncodingTypes encodingType, string findString)
		{
			// The buffer is released in the finally block, so it is freed even when the search
			// throws.
			IntPtr findPara = Marshal.StringToHGlobalUni(findString);
			try
			{
				return this.CertFindCertificateInStore (encodingType, 0, 
					524295, findPara, IntPtr.Zero);
			}
			finally
			{
				Marshal.FreeHGlobal(findPara);
			}
		}
	}

	internal class NativeCrypt32
	{
		/// <summary>
		/// Returns a pointer to the next matching certificate context, or zero when none match;
		/// passing a previous context continues the search from there.
		/// </summary>
		[DllImport("crypt32.dll")]
		public static extern IntPtr CertFindCertificateInStore(
			[In] IntPtr hCertStore,
			[In] int msgAndCertEncodingType,
			[In] int flags,
			[In] int findType,
			[In] IntPtr findPara,
			[In] IntPtr prevCertCntxt);

		#region CryptStore Functions

		[DllImport("crypt32.dll", CharSet=CharSet.Unicode)]
		public static extern IntPtr CertOpenSystemStore(
			[In] IntPtr hProv,
			[In] string szSubSystemProtocol);

		[DllImport("crypt32.dll", CharSet=CharSet.Unicode)]
		public static extern IntPtr CertOpenStore(
			[In] IntPtr lpszStoreProvider,
			[In] IntPtr dwEncodingType,
			[In] IntPtr hcryptProv,
			[In] IntPtr dwFlags,
			[In] string pvPara);

		[DllImport("crypt32.dll")]
		public static extern bool CertCloseStore(
			[In] IntPtr hCertStore,
			[In] Int32 dwFlags);

		#endregion

		/// <summary>
		/// Releases a certificate context returned by the find call.
		/// </summary>
		[DllImport("crypt32.dll")]
		public static extern bool CertFreeCertificateContext(
			[In] IntPtr pCertContext);
	}
}
