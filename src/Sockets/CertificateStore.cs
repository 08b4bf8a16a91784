namespace Weldatia.Net.Sockets
{
	using System;

	partial class CertificateStore
	{
		/// <summary>
		/// Opens the system store of that name at the location the flags give.
		/// </summary>
		public bool Open (string name, SecureSocket.CertificateStoreFlags flags)
		{
			// 10 selects the system store provider, for which the flags name the store's location.
			storeHandle = NativeCrypt32.CertOpenStore (new IntPtr(10), IntPtr.Zero, IntPtr.Zero, new IntPtr((int)flags), name);
			return storeHandle != IntPtr.Zero;
		}

		public IntPtr CertFindCertificateInStore (SecureSocket.CertificateEncodingTypes encodingType, int flags, int findType, IntPtr findPara, IntPtr prevCertContext)
		{
			return NativeCrypt32.CertFindCertificateInStore (storeHandle, (int)encodingType, flags, findType, findPara, prevCertContext);
		}
	}
}
