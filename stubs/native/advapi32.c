/* Stand-in for the Windows Advapi32.dll (not available here; Mono loads this as
   libAdvapi32.so): CryptEnumProviders as SecurityUtils and Program call it. The "crypto
   providers" of this machine are OpenSSL's: those the default configuration activates (or the
   fallback default provider) plus the known ones that load here (base, legacy, fips), found in a
   private library context so the process's own OpenSSL state is not touched. Each is named by
   its provider's "name" parameter (e.g. "OpenSSL Default Provider"); the type is 1. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/conf.h>
#include <openssl/core_names.h>
#include <openssl/err.h>
#include <openssl/params.h>
#include <openssl/provider.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_PROVIDERS 16
#define PROV_RSA_FULL 1

static char *names[MAX_PROVIDERS];
static int count;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void add(OSSL_PROVIDER *p)
{
    const char *shortname = OSSL_PROVIDER_get0_name(p);
    char *full = NULL;
    OSSL_PARAM params[2];
    params[0] = OSSL_PARAM_construct_utf8_ptr(OSSL_PROV_PARAM_NAME, &full, 0);
    params[1] = OSSL_PARAM_construct_end();
    const char *n = OSSL_PROVIDER_get_params(p, params) && full && *full ? full : shortname;
    for (int i = 0; i < count; i++)
        if (!strcmp(names[i], n)) return;
    if (n && count < MAX_PROVIDERS && (names[count] = strdup(n))) count++;
}

static int add_cb(OSSL_PROVIDER *p, void *arg)
{
    (void)arg;
    add(p);
    return 1;
}

static void collect(void)
{
    OSSL_LIB_CTX *ctx = OSSL_LIB_CTX_new();
    if (!ctx) return;
    char *cnf = CONF_get1_default_config_file();
    if (cnf) OSSL_LIB_CTX_load_config(ctx, cnf);
    OPENSSL_free(cnf);
    OSSL_PROVIDER_do_all(ctx, add_cb, NULL);
    static const char *known[] = { "default", "base", "legacy", "fips" };
    for (size_t i = 0; i < sizeof known / sizeof *known; i++) {
        OSSL_PROVIDER *p = OSSL_PROVIDER_try_load(ctx, known[i], 1);
        if (p) { add(p); OSSL_PROVIDER_unload(p); }
    }
    OSSL_LIB_CTX_free(ctx);
    ERR_clear_error();
}

/* BOOL CryptEnumProviders(DWORD dwIndex, DWORD *pdwReserved, DWORD dwFlags, DWORD *pdwProvType,
   LPSTR pszProvName, DWORD *pcbProvName): with pszProvName NULL sets *pcbProvName to the size
   of the name in bytes with its NUL; otherwise copies the name if *pcbProvName is large enough.
   FALSE past the last provider. */
EXPORT int CryptEnumProviders(uint32_t dwIndex, void *pdwReserved, uint32_t dwFlags,
                              uint32_t *pdwProvType, char *pszProvName, uint32_t *pcbProvName)
{
    (void)pdwReserved; (void)dwFlags;
    pthread_once(&once, collect);
    if (dwIndex >= (uint32_t)count || !pcbProvName) return 0;
    uint32_t need = (uint32_t)strlen(names[dwIndex]) + 1;
    if (pdwProvType) *pdwProvType = PROV_RSA_FULL;
    if (pszProvName) {
        if (*pcbProvName < need) { *pcbProvName = need; return 0; }
        memcpy(pszProvName, names[dwIndex], need);
    }
    *pcbProvName = need;
    return 1;
}
