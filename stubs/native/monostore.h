/* Shared by the stand-ins for crypt32.dll and Crypto.dll (not available here): the Windows
   types they exchange with the C# side, UTF-16 helpers, and access to the current user's Mono
   certificate store and key pairs, which replace the Windows store and key containers. */
#ifndef MONOSTORE_H
#define MONOSTORE_H

#include <stddef.h>
#include <stdint.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

#define EXPORT __attribute__((visibility("default")))

/* Win32 CERT_CONTEXT as Win32Api.CERT_CONTEXT lays it out (natural 64-bit alignment). */
typedef struct {
    uint32_t dwCertEncodingType;
    unsigned char *pbCertEncoded;
    uint32_t cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
} CERT_CONTEXT;

typedef struct {
    uint32_t cbData;
    unsigned char *pbData;
} CRYPT_HASH_BLOB;

/* One certificate file of a store folder. */
typedef struct {
    unsigned char *der;
    size_t len;
    unsigned char sha1[20];
} ms_cert;

/* UTF-16LE (NUL-terminated) to UTF-8 and back; malloc'd, NULL on NULL input or no memory.
   ms_to_utf16 sets *nbytes to the byte length without the terminating 0. */
char *ms_to_utf8(const uint16_t *s);
uint16_t *ms_to_utf16(const char *s, size_t *nbytes);

/* Mono's per-user folder: $XDG_CONFIG_HOME/.mono or $HOME/.config/.mono (malloc'd). */
char *ms_mono_dir(void);
/* The folder of the current user's store with that name, matched case-insensitively
   ("MY" is My); NULL when there is none. */
char *ms_store_dir(const char *name);
/* The .cer files of a store folder, sorted by file name; returns the count, -1 on error. */
int ms_store_certs(const char *dir, ms_cert **certs);
void ms_free_certs(ms_cert *certs, int n);
/* The certificate of the store with that SHA-1 hash, or NULL. */
X509 *ms_find_cert(const char *dir, const unsigned char *hash, size_t hashlen);
/* The private key from ~/.config/.mono/keypairs whose modulus matches the certificate's. */
EVP_PKEY *ms_find_key(X509 *cert);
/* Reads a whole file; 0 on success, -1 with errno set on failure. */
int ms_read_file(const char *path, unsigned char **buf, size_t *len);

#endif
