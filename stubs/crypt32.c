/* Stand-in for Windows' crypt32.dll (Mono loads it as libcrypt32.so): only the calls the library makes,
   CertOpenStore and CertFindCertificateInStore. A store is the folder named by the store name inside
   the folder that the environment variable WELDATIA_CERT_STORE names; its certificates are the *.pem
   files there, each with the certificate's private key (see stubs.h). */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pem.h>
#include "stubs.h"

#define FIND_SUBJECT_STRING 0x00080007

/* UTF-16 text, as the Unicode declarations pass it, to UTF-8; the result is malloc'ed. */
static char *utf8(const uint16_t *text)
{
	size_t n = 0, o = 0;
	while (text[n]) n++;
	char *out = malloc(3 * n + 1);
	for (size_t i = 0; i < n; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80) out[o++] = c;
		else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
		else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
	}
	out[o] = 0;
	return out;
}

/* The handle is the store folder's path; provider, encoding and location flags are not used. */
void *CertOpenStore(void *provider, void *encoding, void *cryptProvider, void *flags, const uint16_t *name)
{
	const char *root = getenv("WELDATIA_CERT_STORE");
	if (root == NULL || name == NULL) return NULL;
	char *store = utf8(name);
	char *path = malloc(strlen(root) + strlen(store) + 2);
	sprintf(path, "%s/%s", root, store);
	free(store);
	DIR *dir = opendir(path);
	if (dir == NULL) { free(path); return NULL; }
	closedir(dir);
	return path;
}

static int pem_file(const struct dirent *entry)
{
	size_t n = strlen(entry->d_name);
	return n > 4 && strcmp(entry->d_name + n - 4, ".pem") == 0;
}

static char *subject(X509 *certificate)
{
	BIO *text = BIO_new(BIO_s_mem());
	X509_NAME_print_ex(text, X509_get_subject_name(certificate), 0, XN_FLAG_ONELINE & ~ASN1_STRFLGS_ESC_MSB);
	BIO_write(text, "", 1);
	char *data, *copy;
	BIO_get_mem_data(text, &data);
	copy = strdup(data);
	BIO_free(text);
	return copy;
}

/* Finds, in file name order, the next certificate after prev whose subject holds the search string,
   letters of either case alike. Like the real call, it frees prev. */
CertContext *CertFindCertificateInStore(const char *store, int encoding, int flags, int findType,
	const uint16_t *findPara, CertContext *prev)
{
	CertContext *found = NULL;
	struct dirent **entries;
	if (store == NULL || findType != FIND_SUBJECT_STRING || findPara == NULL) return NULL;
	int count = scandir(store, &entries, pem_file, alphasort);
	char *wanted = utf8(findPara);
	for (int i = 0; i < count; i++) {
		if (found == NULL && (prev == NULL || strcmp(entries[i]->d_name, prev->file) > 0)) {
			char path[4096];
			snprintf(path, sizeof path, "%s/%s", store, entries[i]->d_name);
			FILE *file = fopen(path, "r");
			X509 *certificate = file ? PEM_read_X509(file, NULL, NULL, NULL) : NULL;
			if (certificate) {
				char *name = subject(certificate);
				if (strcasestr(name, wanted)) {
					rewind(file);
					found = calloc(1, sizeof *found);
					found->certificate = certificate;
					found->key = PEM_read_PrivateKey(file, NULL, NULL, NULL);
					snprintf(found->file, sizeof found->file, "%s", entries[i]->d_name);
				} else X509_free(certificate);
				free(name);
			}
			if (file) fclose(file);
		}
		free(entries[i]);
	}
	if (count >= 0) free(entries);
	free(wanted);
	if (prev) { X509_free(prev->certificate); EVP_PKEY_free(prev->key); free(prev); }
	return found;
}
