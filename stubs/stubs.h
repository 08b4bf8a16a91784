/* Shared by the stand-ins for Windows' crypt32.dll and security.dll (libcrypt32.so, libsecurity.so).
   The certificate store is a folder of PEM files, each holding a certificate and its private key:
   $WELDATIA_CERT_STORE/<store name>/<any name>.pem. A certificate context found in it is this struct;
   the security stand-in reads the certificate and key from it when credentials are acquired. */
#ifndef WELDATIA_STUBS_H
#define WELDATIA_STUBS_H
#include <openssl/x509.h>
#include <openssl/evp.h>

typedef struct CertContext {
	X509 *certificate;
	EVP_PKEY *key;
	char file[256];	/* the PEM file it came from, within its store */
} CertContext;

#endif
