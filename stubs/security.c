/* Stand-in for Windows' security.dll (Mono loads it as libsecurity.so): the SSPI calls the library
   makes for an SSL client, with the TLS work handed on to OpenSSL through memory BIOs. Handles are
   the 8-byte values the library passes: a credential is an SSL_CTX, a context an SSL. The client
   offers TLS 1.2 at most, or the protocols the credentials enable, presents the certificate (and
   key) of the credential from the crypt32 stand-in, and does not check the server's certificate. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/ssl.h>
#include "stubs.h"

#define STATUS_OK          0
#define STATUS_CONTINUE    0x00090312
#define STATUS_CLOSED      0x00090317
#define STATUS_INCOMPLETE  ((int)0x80090318)
#define STATUS_FAILED      ((int)0x80090304)
#define STATUS_UNSUPPORTED ((int)0x80090302)

enum { EMPTY = 0, DATA = 1, TOKEN = 2, EXTRA = 5, TRAILER = 6, HEADER = 7 };
#define STREAM_SIZES 4
#define HEADER_SIZE 5
#define TRAILER_SIZE 256
#define MAX_MESSAGE 16384

typedef struct { int32_t size; int32_t type; unsigned char *data; } Buffer;
typedef struct { int32_t version; int32_t count; Buffer *buffers; } BufferList;

typedef struct {
	int32_t version, certificateCount;
	CertContext **certificates;
	void *rootStore;
	int32_t mapperCount;
	void **mappers;
	int32_t algorithmCount;
	void *algorithms;
	int32_t enabledProtocols, minimumStrength, maximumStrength, sessionLifespan, flags, format;
} Credentials;

typedef struct { int32_t header, trailer, maximumMessage, buffers, blockSize; } StreamSizes;

static Buffer *find(BufferList *list, int type)
{
	for (int i = 0; list && i < list->count; i++)
		if (list->buffers[i].type == type) return &list->buffers[i];
	return NULL;
}

/* The length of the TLS record at the start of data, or 0 while it is not all there. */
static int record_length(const unsigned char *data, int length)
{
	if (data == NULL || length < 5) return 0;
	int n = 5 + (data[3] << 8 | data[4]);
	return n <= length ? n : 0;
}

/* The SSL of a context handle; NULL for a handle that holds none. */
static SSL *session(int64_t *context)
{
	return context ? (SSL *)(intptr_t)*context : NULL;
}

int AcquireCredentialsHandle(const uint16_t *principal, const uint16_t *package, int use, int authenticationId,
	Credentials *credentials, int getKey, int getKeyArgument, int64_t *credential, int64_t *expiry)
{
	SSL_CTX *tls = SSL_CTX_new(TLS_client_method());
	SSL_CTX_set_max_proto_version(tls, TLS1_2_VERSION);
	/* Enabled protocols other than 0 (any) bound the versions: SSL 3 (0x20) and TLS 1.0 (0x80);
	   OpenSSL has no SSL 2 (0x08), so it alone can't be had. */
	int enabled = credentials->enabledProtocols & 0xA8;
	if (enabled & 0xA0) {
		SSL_CTX_set_min_proto_version(tls, enabled & 0x20 ? SSL3_VERSION : TLS1_VERSION);
		SSL_CTX_set_max_proto_version(tls, enabled & 0x80 ? TLS1_VERSION : SSL3_VERSION);
	} else if (enabled) {
		SSL_CTX_free(tls);
		return STATUS_FAILED;
	}
	SSL_CTX_set_verify(tls, SSL_VERIFY_NONE, NULL);
	for (int i = 0; i < credentials->certificateCount; i++) {
		CertContext *certificate = credentials->certificates[i];
		if (certificate->key == NULL || SSL_CTX_use_certificate(tls, certificate->certificate) != 1
			|| SSL_CTX_use_PrivateKey(tls, certificate->key) != 1) {
			SSL_CTX_free(tls);
			return STATUS_FAILED;
		}
	}
	*credential = (intptr_t)tls;
	return STATUS_OK;
}

/* The first call (no context: the library passes an int 0 there, so only its low half is read, and
   the input is read only when a context is given) starts a handshake; each later one takes the peer's
   records whole, one by one, until the handshake is done or no whole record is left. The output
   token is allocated here and released with FreeContextBuffer. */
int InitializeSecurityContextW(int64_t *credential, int64_t *context, const uint16_t *target, int requirements,
	int reserved1, int dataRepresentation, BufferList *input, int reserved2, int64_t *newContext,
	BufferList *output, int *attributes, int64_t *expiry)
{
	SSL *ssl;
	unsigned char *in = NULL;
	int length = 0, used = 0, result;
	if ((uint32_t)(uintptr_t)context == 0) {
		ssl = SSL_new((SSL_CTX *)(intptr_t)*credential);
		SSL_set_bio(ssl, BIO_new(BIO_s_mem()), BIO_new(BIO_s_mem()));
		SSL_set_connect_state(ssl);
		*newContext = (intptr_t)ssl;
	} else {
		ssl = session(context);
		Buffer *token = find(input, TOKEN);
		if (token) { in = token->data; length = token->size; }
		if (record_length(in, length) == 0) return STATUS_INCOMPLETE;
	}
	for (;;) {
		int n = record_length(in + used, length - used);
		BIO_write(SSL_get_rbio(ssl), in + used, n);
		used += n;
		result = SSL_do_handshake(ssl);
		if (result == 1 || SSL_get_error(ssl, result) != SSL_ERROR_WANT_READ
			|| record_length(in + used, length - used) == 0) break;
	}
	if (result != 1 && SSL_get_error(ssl, result) != SSL_ERROR_WANT_READ) return STATUS_FAILED;
	Buffer *token = find(output, TOKEN);
	int pending = BIO_ctrl_pending(SSL_get_wbio(ssl));
	if (token) {
		token->size = pending;
		token->data = pending ? malloc(pending) : NULL;
		if (pending) BIO_read(SSL_get_wbio(ssl), token->data, pending);
	}
	Buffer *extra = find(input, EMPTY);
	if (extra && length > used) {
		extra->type = EXTRA;
		extra->size = length - used;
		extra->data = in + used;
	}
	*attributes = requirements;
	return result == 1 ? STATUS_OK : STATUS_CONTINUE;
}

int FreeContextBuffer(void *buffer)
{
	free(buffer);
	return STATUS_OK;
}

int QueryContextAttributes(int64_t *context, int attribute, StreamSizes *sizes)
{
	if (session(context) == NULL) return STATUS_FAILED;
	if (attribute != STREAM_SIZES) return STATUS_UNSUPPORTED;
	sizes->header = HEADER_SIZE;
	sizes->trailer = TRAILER_SIZE;
	sizes->maximumMessage = MAX_MESSAGE;
	sizes->buffers = 4;
	sizes->blockSize = 16;
	return STATUS_OK;
}

/* Seals the data buffer into one record, laid over the header, data and trailer buffers in turn; the
   trailer's size becomes what the record needed. */
int EncryptMessage(int64_t *context, int quality, BufferList *message, int sequence)
{
	SSL *ssl = session(context);
	Buffer *header = find(message, HEADER), *data = find(message, DATA), *trailer = find(message, TRAILER);
	if (!ssl || !header || !data || !trailer || data->size <= 0 || data->size > MAX_MESSAGE
		|| SSL_write(ssl, data->data, data->size) != data->size) return STATUS_FAILED;
	int n = BIO_ctrl_pending(SSL_get_wbio(ssl));
	if (n < header->size + data->size || n > header->size + data->size + trailer->size) return STATUS_FAILED;
	BIO_read(SSL_get_wbio(ssl), header->data, header->size);
	BIO_read(SSL_get_wbio(ssl), data->data, data->size);
	trailer->size = n - header->size - data->size;
	BIO_read(SSL_get_wbio(ssl), trailer->data, trailer->size);
	return STATUS_OK;
}

/* Opens the first record of the data buffer in place: the four buffers become its header, its
   plaintext (empty for a record that carries none), its trailer, and the bytes after it, if any. */
int DecryptMessage(int64_t *context, BufferList *message, int sequence, int quality)
{
	SSL *ssl = session(context);
	Buffer *data = find(message, DATA);
	if (ssl == NULL || data == NULL || message->count < 4) return STATUS_FAILED;
	unsigned char *in = data->data, plain[MAX_MESSAGE + 2048];
	int length = data->size, n = record_length(in, length);
	if (n == 0) return STATUS_INCOMPLETE;
	BIO_write(SSL_get_rbio(ssl), in, n);
	int got = SSL_read(ssl, plain, sizeof plain);
	if (got <= 0) {
		int error = SSL_get_error(ssl, got);
		if (error == SSL_ERROR_ZERO_RETURN) return STATUS_CLOSED;
		if (error != SSL_ERROR_WANT_READ) return STATUS_FAILED;
		got = 0;
	}
	memcpy(in + HEADER_SIZE, plain, got);
	Buffer *b = message->buffers;
	b[0] = (Buffer){ HEADER_SIZE, HEADER, in };
	b[1] = (Buffer){ got, DATA, in + HEADER_SIZE };
	b[2] = (Buffer){ n - HEADER_SIZE - got, TRAILER, in + HEADER_SIZE + got };
	b[3] = length > n ? (Buffer){ length - n, EXTRA, in + n } : (Buffer){ 0, EMPTY, NULL };
	return STATUS_OK;
}
