/*
 * Declares the native credential block passed to the Windows security package, and a holder that
 * keeps a certificate pointer, that block and the resulting credential handle together.
 * SecureSocket builds a SecureCredentials from a certificate found in the store and its chosen
 * protocol, then treats a zero handle from AcquireCredentialsHandle as failure and throws.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Weldatia.Net;

namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// Security Credentials for Authorized client or server sockets
	/// </summary>
	internal struct SchannelCredentials
    {
		internal enum CredentialFlags : int {
			Flag16                          = 0x00000010,
			Flag4                           = 0x00000004,
			Flag2                           = 0x00000002,
			Flag32                          = 0x00000020,
			Flag8                           = 0x00000008
		} //CredentialFlags

        /// <summary>
        /// These fields must keep their order and types because the struct is passed by reference
        /// to native AcquireCredentialsHandle, and reordering them would change the memory layout
        /// the native side reads.
        /// </summary>
        public Int32 Version; 
        public Int32 CertificateCount; 
        public IntPtr Certificates; 
        public IntPtr RootStore; 
        public Int32 MapperCount; 
        public IntPtr Mappers; 

        public Int32 AlgorithmCount; 
        public IntPtr Algorithms; 

        public Int32 EnabledProtocols; 
        public Int32 MinimumStrength; 
        public Int32 MaximumStrength; 
        public Int32 SessionLifespan; 
        public Int32 Flags; 
        public Int32 CredentialFormat; 
    }; 

	/// <summary>
	/// Holds the credentials derived from a certificate
	/// </summary>
	internal partial class SecureCredentials
	{
		private long credentialHandle;
		private IntPtr certificate;
		private SchannelCredentials credentials;
		private IntPtr certificateArray;
		private SecureSocket.SecureProtocols protocol;
	}
}
