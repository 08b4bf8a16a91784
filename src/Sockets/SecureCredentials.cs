using System;
using System.Runtime.InteropServices;

namespace Weldatia.Net.Sockets
{
	internal partial class SecureCredentials
	{
		/// <summary>
		/// Client credentials that present the one certificate.
		/// </summary>
		public SecureCredentials(IntPtr certificate, SecureSocket.SecureProtocols protocol)
		{
			this.certificate = certificate;
			this.protocol = protocol;
			certificateArray = Marshal.AllocHGlobal(IntPtr.Size);
			Marshal.WriteIntPtr(certificateArray, certificate);
			credentials.Version = 4;
			credentials.CertificateCount = 1;
			credentials.Certificates = certificateArray;
			credentials.EnabledProtocols = (int)protocol;
			credentials.Flags = (int)(SchannelCredentials.CredentialFlags.Flag8 | SchannelCredentials.CredentialFlags.Flag16);
		}

		/// <summary>
		/// Returns the credentials handle for outbound (client) use, or 0 when it cannot be had.
		/// </summary>
		public long AcquireCredentialsHandle()
		{
			long expiry = 0;
			int status = SecurityNativeMethods.AcquireCredentialsHandle(null, "Microsoft Unified Security Protocol Provider",
				2, 0, ref credentials, 0, 0, ref credentialHandle, ref expiry);
			return status == 0 ? credentialHandle : 0;
		}
	}
}
