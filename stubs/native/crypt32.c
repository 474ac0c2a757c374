/* Stand-in for the Windows crypt32.dll (not available here; Mono loads this as libcrypt32.so):
   CertOpenStore, CertFindCertificateInStore, CertFreeCertificateContext and CertCloseStore as
   Win32Api declares them, over the current user's Mono certificate store (the DER .cer files
   in ~/.config/.mono/certs/<Store>). Only what the program uses: system stores of the current
   user, and finding a certificate by SHA-1 hash (CERT_FIND_CERT_ID with CERT_ID_SHA1_HASH, or
   CERT_FIND_SHA1_HASH), by key identifier (CERT_ID_KEY_IDENTIFIER) or any (CERT_FIND_ANY). */
#define _GNU_SOURCE
#include "monostore.h"

#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/x509v3.h>

#define CERT_STORE_PROV_SYSTEM_A 9
#define CERT_STORE_PROV_SYSTEM_W 10
#define CERT_SYSTEM_STORE_LOCATION_MASK 0x00FF0000u
#define CERT_SYSTEM_STORE_CURRENT_USER 0x00010000u
#define CERT_FIND_ANY 0
#define CERT_FIND_SHA1_HASH 0x10000u
#define CERT_FIND_CERT_ID 0x100000u
#define CERT_ID_KEY_IDENTIFIER 2
#define CERT_ID_SHA1_HASH 3

typedef struct {
    uint32_t dwIdChoice;
    CRYPT_HASH_BLOB blob;   /* HashId or KeyId member of the union */
} CERT_ID;

/* A store stays alive while contexts found in it are (as on Windows without the force flag),
   so a context outlives CertCloseStore. */
typedef struct {
    char *dir;
    int refs;
} store;

typedef struct {
    CERT_CONTEXT ctx;
    store *st;
    unsigned char der[];
} context;

static void store_release(store *s)
{
    if (s && __atomic_sub_fetch(&s->refs, 1, __ATOMIC_ACQ_REL) == 0) {
        free(s->dir);
        free(s);
    }
}

EXPORT void *CertOpenStore(const void *provider, uint32_t encoding, void *hProv, uint32_t flags,
                           const void *pvPara)
{
    (void)encoding; (void)hProv;
    uintptr_t prov = (uintptr_t)provider;
    if ((prov != CERT_STORE_PROV_SYSTEM_W && prov != CERT_STORE_PROV_SYSTEM_A) || !pvPara
        || (flags & CERT_SYSTEM_STORE_LOCATION_MASK) != CERT_SYSTEM_STORE_CURRENT_USER) {
        errno = EINVAL;
        return NULL;
    }
    char *name = prov == CERT_STORE_PROV_SYSTEM_W ? ms_to_utf8(pvPara) : strdup(pvPara);
    char *dir = ms_store_dir(name);
    free(name);
    store *s = dir ? malloc(sizeof *s) : NULL;
    if (!s) { free(dir); errno = ENOENT; return NULL; }
    s->dir = dir;
    s->refs = 1;
    return s;
}

EXPORT int CertCloseStore(void *hCertStore, uint32_t flags)
{
    (void)flags;
    store_release(hCertStore);
    return 1;
}

EXPORT int CertFreeCertificateContext(const CERT_CONTEXT *pCertContext)
{
    if (pCertContext) {
        context *c = (context *)pCertContext;
        store_release(c->st);
        free(c);
    }
    return 1;
}

static int matches(const ms_cert *c, uint32_t type, const void *para)
{
    if (type == CERT_FIND_ANY) return 1;
    const CRYPT_HASH_BLOB *b = para;
    uint32_t choice = CERT_ID_SHA1_HASH;
    if (type == CERT_FIND_CERT_ID) {
        const CERT_ID *id = para;
        choice = id->dwIdChoice;
        b = &id->blob;
    } else if (type != CERT_FIND_SHA1_HASH) {
        return 0;
    }
    if (!b || !b->pbData) return 0;
    if (choice == CERT_ID_SHA1_HASH)
        return b->cbData == 20 && memcmp(b->pbData, c->sha1, 20) == 0;
    if (choice == CERT_ID_KEY_IDENTIFIER) {
        const unsigned char *p = c->der;
        X509 *x = d2i_X509(NULL, &p, (long)c->len);
        const ASN1_OCTET_STRING *ski = x ? X509_get0_subject_key_id(x) : NULL;
        int ok = ski && (uint32_t)ASN1_STRING_length(ski) == b->cbData
                 && memcmp(ASN1_STRING_get0_data(ski), b->pbData, b->cbData) == 0;
        X509_free(x);
        return ok;
    }
    return 0;
}

EXPORT const CERT_CONTEXT *CertFindCertificateInStore(void *hCertStore, uint32_t encoding,
    uint32_t findFlags, uint32_t findType, const void *pvFindPara, const CERT_CONTEXT *prev)
{
    (void)encoding; (void)findFlags;
    store *s = hCertStore;
    context *found = NULL;
    ms_cert *certs;
    int n = s ? ms_store_certs(s->dir, &certs) : -1, i = 0;
    if (prev) {   /* continue after the previous match, which is freed as on Windows */
        while (i < n && !(certs[i].len == prev->cbCertEncoded
                          && memcmp(certs[i].der, prev->pbCertEncoded, certs[i].len) == 0))
            i++;
        i++;
        CertFreeCertificateContext(prev);
    }
    for (; i < n && !found; i++) {
        if (!matches(&certs[i], findType, pvFindPara)) continue;
        if (!(found = malloc(sizeof *found + certs[i].len))) break;
        memcpy(found->der, certs[i].der, certs[i].len);
        found->ctx.dwCertEncodingType = 1 | 0x10000;   /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
        found->ctx.pbCertEncoded = found->der;
        found->ctx.cbCertEncoded = (uint32_t)certs[i].len;
        found->ctx.pCertInfo = NULL;
        found->ctx.hCertStore = s;
        found->st = s;
        __atomic_add_fetch(&s->refs, 1, __ATOMIC_ACQ_REL);
    }
    if (n >= 0) ms_free_certs(certs, n);
    if (!found) errno = ENOENT;
    return found ? &found->ctx : NULL;
}
