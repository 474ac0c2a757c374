/* Stand-in for the native Crypto.dll (not available here; Mono loads this as libCrypto.so):
   SignMessage, EncryptMessage, DecryptMessage, VerifySignature and CheckRegistration as
   CryptoDllMarshallNew.DllWrapper declares and reads them, done with OpenSSL 3 CMS.
   Messages are DER CMS (PKCS#7): SignedData with the content attached and the signer's
   certificate, EnvelopedData with AES-256-CBC. Certificates and private keys come from the
   current user's Mono store and key pairs (see monostore.c). Strings are UTF-16, name and key
   NUL-terminated ASCII. Results: bytes written or processed (> 0) on success, 0 with a BSTR
   error text in *ErrMsg on failure, -2 when the licence is refused.
   The licence is always refused (CheckRegistration returns 0, the four calls return -2) unless a
   test has called StubSetLicenceAccepted(1); nothing else switches it. */
#define _GNU_SOURCE
#include "monostore.h"

#include <errno.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/cms.h>
#include <openssl/err.h>

static int licence_accepted;   /* 0: refused */

EXPORT void StubSetLicenceAccepted(int accepted)
{
    __atomic_store_n(&licence_accepted, accepted != 0, __ATOMIC_SEQ_CST);
}

EXPORT int CheckRegistration(const char *name, const char *key)
{
    (void)name; (void)key;
    return 0;
}

static int refused(const char *name, const char *key)
{
    return !__atomic_load_n(&licence_accepted, __ATOMIC_SEQ_CST) || !name || !key;
}

/* SAFEARRAY of one dimension as on Windows x64. */
typedef struct {
    uint16_t cDims, fFeatures;
    uint32_t cbElements, cLocks;
    void *pvData;
    struct { uint32_t cElements; int32_t lLbound; } rgsabound[1];
} SAFEARRAY;

/* Puts an error text into the ErrMsg slot as a BSTR (4-byte byte length, UTF-16LE, 2-byte 0). */
static int fail(void **slot, const char *fmt, ...)
{
    char *text = NULL;
    va_list ap;
    va_start(ap, fmt);
    if (vasprintf(&text, fmt, ap) < 0) text = NULL;
    va_end(ap);
    size_t nbytes = 0;
    uint16_t *w = ms_to_utf16(text ? text : "error", &nbytes);
    unsigned char *b = w ? malloc(4 + nbytes + 2) : NULL;
    if (b && slot) {
        uint32_t len = (uint32_t)nbytes;
        memcpy(b, &len, 4);
        memcpy(b + 4, w, nbytes + 2);
        if (*slot) free((unsigned char *)*slot - 4);
        *slot = b + 4;
    } else {
        free(b);
    }
    free(w);
    free(text);
    ERR_clear_error();
    return 0;
}

/* Reason of the last OpenSSL error, for error texts. */
static const char *ossl_reason(void)
{
    const char *r = ERR_reason_error_string(ERR_peek_last_error());
    return r ? r : "unknown error";
}

static void put_cert(void **slot, X509 *x)
{
    unsigned char *der = NULL;
    int len = x ? i2d_X509(x, &der) : -1;
    SAFEARRAY *sa = slot && len > 0 ? calloc(1, sizeof *sa) : NULL;
    if (sa) {
        sa->cDims = 1;
        sa->fFeatures = 0x80;   /* FADF_HAVEVARTYPE */
        sa->cbElements = 1;
        sa->pvData = der;
        sa->rgsabound[0].cElements = (uint32_t)len;
        *slot = sa;
    } else {
        OPENSSL_free(der);
    }
}

static int clamp(size_t n)
{
    return n > INT_MAX ? INT_MAX : n == 0 ? 1 : (int)n;
}

/* Writes a memory BIO's contents to a file; returns the byte count or -1. */
static long write_bio(const char *path, BIO *mem)
{
    char *data;
    long n = BIO_get_mem_data(mem, &data);
    FILE *f = fopen(path, "wb");
    if (!f) return -1;
    size_t w = n > 0 ? fwrite(data, 1, (size_t)n, f) : 0;
    if (fclose(f) != 0 || (long)w != n) return -1;
    return n;
}

/* Common start: input file read into *in (and, when cms is given, parsed as a CMS of that type). */
static int read_input(void **err, const uint16_t *inFile, unsigned char **buf, size_t *len,
                      CMS_ContentInfo **cms, int type, const char *kind)
{
    char *path = ms_to_utf8(inFile);
    int r = 1;
    if (ms_read_file(path, buf, len) != 0) {
        r = fail(err, "Не удалось открыть файл %s: %s", path ? path : "(null)", strerror(errno));
    } else if (cms) {
        const unsigned char *p = *buf;
        *cms = d2i_CMS_ContentInfo(NULL, &p, (long)*len);
        if (!*cms || OBJ_obj2nid(CMS_get0_type(*cms)) != type) {
            CMS_ContentInfo_free(*cms);
            *cms = NULL;
            free(*buf);
            *buf = NULL;
            r = fail(err, "Файл %s не является %s сообщением PKCS#7", path, kind);
        }
    }
    free(path);
    return r;
}

/* Writes the DER of a CMS to the output file; returns the byte count or 0 with an error. */
static int write_cms(void **err, CMS_ContentInfo *cms, const uint16_t *outFile)
{
    BIO *mem = BIO_new(BIO_s_mem());
    char *path = ms_to_utf8(outFile);
    long n = -1;
    int r;
    if (!mem || !i2d_CMS_bio(mem, cms))
        r = fail(err, "Ошибка кодирования сообщения: %s", ossl_reason());
    else if (!path || (n = write_bio(path, mem)) < 0)
        r = fail(err, "Не удалось записать файл %s: %s", path ? path : "(null)", strerror(errno));
    else r = clamp((size_t)n);
    BIO_free(mem);
    free(path);
    return r;
}

static char *store_dir(void **err, const uint16_t *storeName)
{
    char *name = ms_to_utf8(storeName), *dir = ms_store_dir(name);
    if (!dir) fail(err, "Хранилище сертификатов %s не найдено", name ? name : "(null)");
    free(name);
    return dir;
}

EXPORT int SignMessage(const uint16_t *storeName, const unsigned char *pbCertHash, uint32_t cbHashLen,
                       const uint16_t *inFile, const uint16_t *outFile, void **ErrMsg,
                       const char *name, const char *key)
{
    if (refused(name, key)) return -2;
    unsigned char *buf = NULL;
    size_t len = 0;
    char *dir = NULL;
    X509 *cert = NULL;
    EVP_PKEY *pkey = NULL;
    BIO *in = NULL;
    CMS_ContentInfo *cms = NULL;
    int r = 0;

    if (!read_input(ErrMsg, inFile, &buf, &len, NULL, 0, NULL)
        || !(dir = store_dir(ErrMsg, storeName)))
        goto done;
    if (!(cert = ms_find_cert(dir, pbCertHash, cbHashLen))) {
        fail(ErrMsg, "Сертификат подписи не найден в хранилище");
        goto done;
    }
    if (!(pkey = ms_find_key(cert))) {
        fail(ErrMsg, "Не найден закрытый ключ сертификата подписи");
        goto done;
    }
    in = BIO_new_mem_buf(buf, (int)len);
    if (!in || !(cms = CMS_sign(cert, pkey, NULL, in, CMS_BINARY))) {
        fail(ErrMsg, "Ошибка подписи: %s", ossl_reason());
        goto done;
    }
    r = write_cms(ErrMsg, cms, outFile);
done:
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    EVP_PKEY_free(pkey);
    X509_free(cert);
    free(dir);
    free(buf);
    return r;
}

EXPORT int EncryptMessage(const CERT_CONTEXT *const *pRecipientCerts, uint32_t dwRecepientCnt,
                          const uint16_t *inFile, const uint16_t *outFile, void **ErrMsg,
                          const char *name, const char *key)
{
    if (refused(name, key)) return -2;
    unsigned char *buf = NULL;
    size_t len = 0;
    STACK_OF(X509) *certs = sk_X509_new_null();
    BIO *in = NULL;
    CMS_ContentInfo *cms = NULL;
    int r = 0;

    if (!read_input(ErrMsg, inFile, &buf, &len, NULL, 0, NULL)) goto done;
    if (!dwRecepientCnt || !pRecipientCerts) {
        fail(ErrMsg, "Не заданы сертификаты получателей");
        goto done;
    }
    for (uint32_t i = 0; i < dwRecepientCnt; i++) {
        const CERT_CONTEXT *c = pRecipientCerts[i];
        const unsigned char *p = c ? c->pbCertEncoded : NULL;
        X509 *x = p ? d2i_X509(NULL, &p, (long)c->cbCertEncoded) : NULL;
        if (!x || !sk_X509_push(certs, x)) {
            X509_free(x);
            fail(ErrMsg, "Неверный сертификат получателя %u", i + 1);
            goto done;
        }
    }
    in = BIO_new_mem_buf(buf, (int)len);
    if (!in || !(cms = CMS_encrypt(certs, in, EVP_aes_256_cbc(), CMS_BINARY))) {
        fail(ErrMsg, "Ошибка шифрования: %s", ossl_reason());
        goto done;
    }
    r = write_cms(ErrMsg, cms, outFile);
done:
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    sk_X509_pop_free(certs, X509_free);
    free(buf);
    return r;
}

EXPORT int DecryptMessage(const uint16_t *storeName, const uint16_t *inFile, const uint16_t *outFile,
                          void **ErrMsg, int *recepientsCount, void **decryptorCert,
                          const char *name, const char *key)
{
    if (refused(name, key)) return -2;
    unsigned char *buf = NULL;
    size_t len = 0;
    CMS_ContentInfo *cms = NULL;
    char *dir = NULL, *path = NULL;
    ms_cert *certs = NULL;
    int n = -1, r = 0, tried = 0;
    BIO *out = NULL;
    X509 *used = NULL;

    if (!read_input(ErrMsg, inFile, &buf, &len, &cms, NID_pkcs7_enveloped, "зашифрованным")
        || !(dir = store_dir(ErrMsg, storeName)))
        goto done;
    int recipients = sk_CMS_RecipientInfo_num(CMS_get0_RecipientInfos(cms));
    n = ms_store_certs(dir, &certs);
    /* Each certificate of the store that has a key; with the certificate given, CMS_decrypt
       uses the RecipientInfo that names it. The message is parsed afresh for each attempt. */
    for (int i = 0; i < n && !used; i++) {
        const unsigned char *p = certs[i].der;
        X509 *x = d2i_X509(NULL, &p, (long)certs[i].len);
        EVP_PKEY *pk = x ? ms_find_key(x) : NULL;
        if (pk) {
            CMS_ContentInfo *c = NULL;
            p = buf;
            tried++;
            BIO_free(out);
            out = BIO_new(BIO_s_mem());
            if (out && (c = d2i_CMS_ContentInfo(NULL, &p, (long)len))
                && CMS_decrypt(c, pk, x, NULL, out, CMS_BINARY))
                used = x;
            CMS_ContentInfo_free(c);
            EVP_PKEY_free(pk);
        }
        if (x != used) X509_free(x);
        if (!used) ERR_clear_error();
    }
    if (!used) {
        fail(ErrMsg, tried ? "Ни один закрытый ключ хранилища не подходит к сообщению"
                           : "В хранилище нет сертификатов с закрытым ключом");
        goto done;
    }
    long written = 0;
    char *data;
    if (outFile) {
        path = ms_to_utf8(outFile);
        if ((written = write_bio(path, out)) < 0) {
            fail(ErrMsg, "Не удалось записать файл %s: %s", path, strerror(errno));
            goto done;
        }
    } else {
        written = BIO_get_mem_data(out, &data);
    }
    if (recepientsCount) *recepientsCount = recipients;
    put_cert(decryptorCert, used);
    r = clamp(written > 0 ? (size_t)written : len);
done:
    X509_free(used);
    BIO_free(out);
    ms_free_certs(certs, n);
    CMS_ContentInfo_free(cms);
    free(path);
    free(dir);
    free(buf);
    return r;
}

EXPORT int VerifySignature(const uint16_t *storeName, const uint16_t *inFile, const uint16_t *outFile,
                           void **ErrMsg, int *ValidationResult, void **signerCert,
                           const char *name, const char *key)
{
    if (refused(name, key)) return -2;
    unsigned char *buf = NULL;
    size_t len = 0;
    CMS_ContentInfo *cms = NULL;
    STACK_OF(X509) *extra = NULL;
    BIO *out = NULL;
    char *path = NULL;
    int r = 0;

    if (!read_input(ErrMsg, inFile, &buf, &len, &cms, NID_pkcs7_signed, "подписанным")) goto done;
    ASN1_OCTET_STRING **content = CMS_get0_content(cms);
    if (!content || !*content) {
        fail(ErrMsg, "Подписанное сообщение не содержит данных");
        goto done;
    }
    if (!sk_CMS_SignerInfo_num(CMS_get0_SignerInfos(cms))) {
        fail(ErrMsg, "Сообщение не содержит подписей");
        goto done;
    }
    /* Certificates of the named store help to find a signer the message does not include. */
    char *dir = ms_to_utf8(storeName), *sdir = ms_store_dir(dir);
    ms_cert *certs;
    int n = sdir ? ms_store_certs(sdir, &certs) : -1;
    free(dir);
    free(sdir);
    if (n > 0 && (extra = sk_X509_new_null()))
        for (int i = 0; i < n; i++) {
            const unsigned char *p = certs[i].der;
            X509 *x = d2i_X509(NULL, &p, (long)certs[i].len);
            if (x && !sk_X509_push(extra, x)) X509_free(x);
        }
    if (n >= 0) ms_free_certs(certs, n);

    if (!(out = BIO_new(BIO_s_mem()))) {
        fail(ErrMsg, "Нет памяти");
        goto done;
    }
    int flags = CMS_NO_SIGNER_CERT_VERIFY | CMS_BINARY;
    int valid = CMS_verify(cms, extra, NULL, NULL, out, flags) == 1;
    ERR_clear_error();
    long written = 0;
    if (valid && outFile) {
        path = ms_to_utf8(outFile);
        if ((written = write_bio(path, out)) < 0) {
            fail(ErrMsg, "Не удалось записать файл %s: %s", path, strerror(errno));
            goto done;
        }
    } else if (valid) {
        char *data;
        written = BIO_get_mem_data(out, &data);
    }
    if (ValidationResult) *ValidationResult = valid ? 1 : 0;

    X509 *signer = NULL;
    CMS_SignerInfo *si = sk_CMS_SignerInfo_value(CMS_get0_SignerInfos(cms), 0);
    CMS_SignerInfo_get0_algs(si, NULL, &signer, NULL, NULL);
    if (!signer) {
        CMS_set1_signers_certs(cms, extra, 0);
        CMS_SignerInfo_get0_algs(si, NULL, &signer, NULL, NULL);
        ERR_clear_error();
    }
    put_cert(signerCert, signer);
    r = clamp(written > 0 ? (size_t)written : len);
done:
    BIO_free(out);
    sk_X509_pop_free(extra, X509_free);
    CMS_ContentInfo_free(cms);
    free(path);
    free(buf);
    return r;
}
