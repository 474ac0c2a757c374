/* Shared by the stand-ins for crypt32.dll and Crypto.dll (not available here): reads the current
   user's Mono certificate store (the DER .cer files in <mono>/certs/<Store>) and Mono's key pairs
   (the .xml files in <mono>/keypairs, each an <RSAKeyValue> in Base64), where <mono> is
   $HOME/.config/.mono (or $XDG_CONFIG_HOME/.mono, as Mono itself does). */
#define _GNU_SOURCE
#include "monostore.h"

#include <dirent.h>
#include <errno.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/err.h>
#include <openssl/param_build.h>
#include <openssl/sha.h>

char *ms_to_utf8(const uint16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    if (!o) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
        int extra = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *p++ = (char)(lead[extra] | c >> 6 * extra);
        while (extra--) *p++ = (char)(0x80 | (c >> 6 * extra & 0x3F));
    }
    *p = 0;
    return o;
}

uint16_t *ms_to_utf16(const char *s, size_t *nbytes)
{
    if (!s) return NULL;
    const unsigned char *u = (const unsigned char *)s;
    size_t n = strlen(s), k = 0;
    uint16_t *o = malloc((n + 1) * sizeof(uint16_t));
    if (!o) return NULL;
    for (size_t i = 0; i < n;) {
        uint32_t c = u[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && extra == 0) { c = 0xFFFD; i++; }
        else {
            c &= extra ? 0x3F >> extra : 0x7F;
            i++;
            for (int j = 0; j < extra && i < n && (u[i] & 0xC0) == 0x80; j++)
                c = c << 6 | (u[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            o[k++] = 0xD800 | c >> 10;
            o[k++] = 0xDC00 | (c & 0x3FF);
        } else {
            o[k++] = (uint16_t)c;
        }
    }
    o[k] = 0;
    if (nbytes) *nbytes = k * 2;
    return o;
}

static char *join(const char *a, const char *b)
{
    char *r;
    return asprintf(&r, "%s/%s", a, b) < 0 ? NULL : r;
}

char *ms_mono_dir(void)
{
    const char *x = getenv("XDG_CONFIG_HOME");
    if (x && *x) return join(x, ".mono");
    const char *h = getenv("HOME");
    if (!h || !*h) {
        struct passwd *pw = getpwuid(getuid());
        h = pw ? pw->pw_dir : "/";
    }
    char *r;
    return asprintf(&r, "%s/.config/.mono", h) < 0 ? NULL : r;
}

/* Entry of dir whose name matches name case-insensitively (exact match preferred). */
static char *find_entry(const char *dir, const char *name)
{
    DIR *d = opendir(dir);
    if (!d) return NULL;
    char *found = NULL;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (strcasecmp(e->d_name, name) != 0) continue;
        free(found);
        found = join(dir, e->d_name);
        if (strcmp(e->d_name, name) == 0) break;
    }
    closedir(d);
    return found;
}

char *ms_store_dir(const char *name)
{
    if (!name || !*name || strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, ".."))
        return NULL;
    char *mono = ms_mono_dir(), *certs = mono ? join(mono, "certs") : NULL;
    char *r = certs ? find_entry(certs, name) : NULL;
    free(mono);
    free(certs);
    DIR *d = r ? opendir(r) : NULL;
    if (d) closedir(d);
    else { free(r); r = NULL; }
    return r;
}

int ms_read_file(const char *path, unsigned char **buf, size_t *len)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) { if (!path) errno = EINVAL; return -1; }
    size_t cap = 65536, n = 0;
    unsigned char *b = malloc(cap);
    for (;;) {
        if (!b) { fclose(f); errno = ENOMEM; return -1; }
        n += fread(b + n, 1, cap - n, f);
        if (n < cap) break;
        unsigned char *nb = realloc(b, cap *= 2);
        if (!nb) free(b);
        b = nb;
    }
    int bad = ferror(f);
    fclose(f);
    if (bad) { free(b); errno = EIO; return -1; }
    *buf = b;
    *len = n;
    return 0;
}

static int has_suffix(const char *s, const char *suf)
{
    size_t a = strlen(s), b = strlen(suf);
    return a >= b && strcasecmp(s + a - b, suf) == 0;
}

static int cmp_names(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

static int is_cer(const struct dirent *e) { return has_suffix(e->d_name, ".cer"); }
static int is_xml(const struct dirent *e) { return has_suffix(e->d_name, ".xml"); }

int ms_store_certs(const char *dir, ms_cert **certs)
{
    struct dirent **list;
    int n = scandir(dir, &list, is_cer, cmp_names), k = 0;
    if (n < 0) return -1;
    ms_cert *c = calloc(n ? n : 1, sizeof *c);
    for (int i = 0; i < n; i++) {
        char *p = join(dir, list[i]->d_name);
        if (c && p && ms_read_file(p, &c[k].der, &c[k].len) == 0) {
            SHA1(c[k].der, c[k].len, c[k].sha1);
            k++;
        }
        free(p);
        free(list[i]);
    }
    free(list);
    if (!c) return -1;
    *certs = c;
    return k;
}

void ms_free_certs(ms_cert *certs, int n)
{
    for (int i = 0; certs && i < n; i++) free(certs[i].der);
    free(certs);
}

X509 *ms_find_cert(const char *dir, const unsigned char *hash, size_t hashlen)
{
    ms_cert *c;
    int n = hash && hashlen == 20 ? ms_store_certs(dir, &c) : -1;
    X509 *x = NULL;
    for (int i = 0; i < n && !x; i++)
        if (memcmp(c[i].sha1, hash, 20) == 0) {
            const unsigned char *p = c[i].der;
            x = d2i_X509(NULL, &p, (long)c[i].len);
        }
    if (n >= 0) ms_free_certs(c, n);
    return x;
}

/* Big-endian Base64 number of <tag>...</tag> in an XML text, or NULL. */
static BIGNUM *xml_bn(const char *xml, const char *tag)
{
    char open[32], close[32];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *a = strstr(xml, open), *b;
    if (!a || !(b = strstr(a += strlen(open), close))) return NULL;
    char *s = malloc(b - a + 4);
    unsigned char *raw = malloc(b - a + 4);
    size_t n = 0;
    for (; a < b; a++)
        if (!strchr(" \t\r\n", *a)) s[n++] = *a;
    while (n % 4) s[n++] = '=';
    s[n] = 0;
    BIGNUM *bn = NULL;
    int len = n ? EVP_DecodeBlock(raw, (unsigned char *)s, (int)n) : -1;
    if (len > 0) {
        for (size_t i = n; i > 0 && s[i - 1] == '='; i--) len--;
        bn = BN_bin2bn(raw, len, NULL);
    }
    free(s);
    free(raw);
    return bn;
}

static EVP_PKEY *key_from_xml(const char *xml, const BIGNUM *want_n)
{
    static const char *tags[] = { "Modulus", "Exponent", "D", "P", "Q", "DP", "DQ", "InverseQ" };
    static const char *names[] = {
        OSSL_PKEY_PARAM_RSA_N, OSSL_PKEY_PARAM_RSA_E, OSSL_PKEY_PARAM_RSA_D,
        OSSL_PKEY_PARAM_RSA_FACTOR1, OSSL_PKEY_PARAM_RSA_FACTOR2, OSSL_PKEY_PARAM_RSA_EXPONENT1,
        OSSL_PKEY_PARAM_RSA_EXPONENT2, OSSL_PKEY_PARAM_RSA_COEFFICIENT1 };
    BIGNUM *v[8] = { 0 };
    EVP_PKEY *pkey = NULL;
    OSSL_PARAM_BLD *bld = NULL;
    OSSL_PARAM *params = NULL;
    EVP_PKEY_CTX *ctx = NULL;

    v[0] = xml_bn(xml, "Modulus");
    if (!v[0] || BN_cmp(v[0], want_n) != 0) goto done;
    for (int i = 1; i < 8; i++) v[i] = xml_bn(xml, tags[i]);
    if (!v[1] || !v[2]) goto done;
    int crt = 1;
    for (int i = 3; i < 8; i++) crt &= v[i] != NULL;
    if (!(bld = OSSL_PARAM_BLD_new())) goto done;
    for (int i = 0; i < (crt ? 8 : 3); i++)
        if (!OSSL_PARAM_BLD_push_BN(bld, names[i], v[i])) goto done;
    if (!(params = OSSL_PARAM_BLD_to_param(bld))) goto done;
    if (!(ctx = EVP_PKEY_CTX_new_from_name(NULL, "RSA", NULL)) || EVP_PKEY_fromdata_init(ctx) <= 0
        || EVP_PKEY_fromdata(ctx, &pkey, EVP_PKEY_KEYPAIR, params) <= 0)
        pkey = NULL;
done:
    for (int i = 0; i < 8; i++) BN_clear_free(v[i]);
    OSSL_PARAM_free(params);
    OSSL_PARAM_BLD_free(bld);
    EVP_PKEY_CTX_free(ctx);
    return pkey;
}

EVP_PKEY *ms_find_key(X509 *cert)
{
    EVP_PKEY *pub = cert ? X509_get0_pubkey(cert) : NULL;
    BIGNUM *n = NULL;
    if (!pub || !EVP_PKEY_get_bn_param(pub, OSSL_PKEY_PARAM_RSA_N, &n)) {
        ERR_clear_error();
        return NULL;
    }
    char *mono = ms_mono_dir(), *dir = mono ? join(mono, "keypairs") : NULL;
    struct dirent **list;
    int cnt = dir ? scandir(dir, &list, is_xml, cmp_names) : -1;
    EVP_PKEY *key = NULL;
    for (int i = 0; i < cnt; i++) {
        char *p = key ? NULL : join(dir, list[i]->d_name);
        unsigned char *buf;
        size_t len;
        if (p && ms_read_file(p, &buf, &len) == 0) {
            char *xml = realloc(buf, len + 1);
            if (xml) { xml[len] = 0; key = key_from_xml(xml, n); free(xml); }
            else free(buf);
        }
        free(p);
        free(list[i]);
    }
    if (cnt >= 0) free(list);
    free(dir);
    free(mono);
    BN_free(n);
    ERR_clear_error();
    return key;
}
