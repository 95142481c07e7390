/*
 * Stand-in for the smart cards and their vendor PKCS#11 modules (the e-ID card's, Minevel's and
 * Certum's), which are devices and can't be had here. It exports C_GetFunctionList with the ABI
 * that PKCS11Wrapper reads (32-bit CK_ULONG, records and the function table packed to 1 byte) and
 * hands every call on to Debian's SoftHSM, which does the real work. What a card does and SoftHSM
 * doesn't is added here: the token label "Manufacturer/Model" gives the reported manufacturerID and
 * model, CKA_PUBLIC_KEY_INFO is answered (and searched) from the key's public parts, a second
 * C_Initialize in one process is answered with CKR_OK, and a certificate stored without CKA_SUBJECT
 * gets the subject read from its value.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <p11-kit/pkcs11.h>

typedef uint32_t U;

#pragma pack(push, 1)
typedef struct { U type; void *pValue; U ulValueLen; } W_ATTRIBUTE;
typedef struct { U mechanism; void *pParameter; U ulParameterLen; } W_MECHANISM;
typedef struct { CK_VERSION cryptokiVersion; CK_UTF8CHAR manufacturerID[32]; U flags;
                 CK_UTF8CHAR libraryDescription[32]; CK_VERSION libraryVersion; } W_INFO;
typedef struct { CK_UTF8CHAR slotDescription[64]; CK_UTF8CHAR manufacturerID[32]; U flags;
                 CK_VERSION hardwareVersion, firmwareVersion; } W_SLOT_INFO;
typedef struct { CK_UTF8CHAR label[32], manufacturerID[32], model[16], serialNumber[16]; U flags;
                 U ulMaxSessionCount, ulSessionCount, ulMaxRwSessionCount, ulRwSessionCount;
                 U ulMaxPinLen, ulMinPinLen, ulTotalPublicMemory, ulFreePublicMemory;
                 U ulTotalPrivateMemory, ulFreePrivateMemory;
                 CK_VERSION hardwareVersion, firmwareVersion; CK_UTF8CHAR utcTime[16]; } W_TOKEN_INFO;
typedef struct { U slotID, state, flags, ulDeviceError; } W_SESSION_INFO;
typedef struct { U ulMinKeySize, ulMaxKeySize, flags; } W_MECHANISM_INFO;
typedef struct { void *CreateMutex, *DestroyMutex, *LockMutex, *UnlockMutex; U flags; } W_INIT_ARGS;
typedef struct { U hashAlg, mgf, source; void *pSourceData; U ulSourceDataLen; } W_OAEP;
typedef struct { U hashAlg, mgf, sLen; } W_PSS;
typedef struct { CK_VERSION version; void *f[68]; } W_FUNCTION_LIST;
#pragma pack(pop)

static CK_FUNCTION_LIST_PTR h;

static CK_RV load(void)
{
    if (h) return CKR_OK;
    const char *path = getenv("CARD_SOFTHSM_MODULE");
    void *lib = dlopen(path ? path : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW);
    if (!lib) return CKR_GENERAL_ERROR;
    CK_C_GetFunctionList gfl = (CK_C_GetFunctionList)dlsym(lib, "C_GetFunctionList");
    if (!gfl || gfl(&h) != CKR_OK) { h = NULL; return CKR_GENERAL_ERROR; }
    return CKR_OK;
}

/* ---- CK_ULONG-typed attributes: 4 bytes here, 8 bytes in SoftHSM ---- */
static int ulong_kind(CK_ATTRIBUTE_TYPE t)
{
    switch (t) {
    case CKA_CLASS: case CKA_CERTIFICATE_TYPE: case CKA_CERTIFICATE_CATEGORY:
    case CKA_JAVA_MIDP_SECURITY_DOMAIN: case CKA_KEY_TYPE: case CKA_MODULUS_BITS:
    case CKA_PRIME_BITS: case CKA_SUB_PRIME_BITS: case CKA_VALUE_BITS: case CKA_VALUE_LEN:
    case CKA_KEY_GEN_MECHANISM: case CKA_HW_FEATURE_TYPE: case CKA_PIXEL_X: case CKA_PIXEL_Y:
    case CKA_RESOLUTION: case CKA_CHAR_ROWS: case CKA_CHAR_COLUMNS: case CKA_BITS_PER_PIXEL:
    case CKA_MECHANISM_TYPE: case CKA_ALLOWED_MECHANISMS:
        return 1;
    }
    return 0;
}

/* Template into SoftHSM's form; the values of CK_ULONG attributes are widened into new buffers. */
static CK_ATTRIBUTE *in_template(W_ATTRIBUTE *w, U n)
{
    CK_ATTRIBUTE *a = calloc(n + 1, sizeof *a); /* room for one attribute the module adds */
    for (U i = 0; i < n; i++) {
        a[i].type = w[i].type;
        a[i].pValue = w[i].pValue;
        a[i].ulValueLen = w[i].ulValueLen;
        if (ulong_kind(w[i].type) && w[i].pValue) {
            U c = w[i].ulValueLen / 4;
            CK_ULONG *v = calloc(c ? c : 1, sizeof *v);
            for (U j = 0; j < c; j++) v[j] = ((U *)w[i].pValue)[j];
            a[i].pValue = v;
            a[i].ulValueLen = c * sizeof(CK_ULONG);
        }
    }
    return a;
}

static void free_template(CK_ATTRIBUTE *a, W_ATTRIBUTE *w, U n)
{
    for (U i = 0; i < n; i++)
        if (a[i].pValue != w[i].pValue) free(a[i].pValue);
    free(a);
}

/* ---- DER of a SubjectPublicKeyInfo, built from the key's public parts ---- */
typedef struct { unsigned char *p; size_t n; } B;

static B tlv(unsigned char tag, const unsigned char *a, size_t na, const unsigned char *b, size_t nb)
{
    size_t n = na + nb, hl = n < 128 ? 2 : n < 256 ? 3 : 4;
    B r = { malloc(hl + n), hl + n };
    r.p[0] = tag;
    if (hl == 2) r.p[1] = (unsigned char)n;
    else if (hl == 3) { r.p[1] = 0x81; r.p[2] = (unsigned char)n; }
    else { r.p[1] = 0x82; r.p[2] = (unsigned char)(n >> 8); r.p[3] = (unsigned char)n; }
    if (na) memcpy(r.p + hl, a, na);
    if (nb) memcpy(r.p + hl + na, b, nb);
    return r;
}

static B der_int(B v)
{
    size_t i = 0;
    while (i + 1 < v.n && v.p[i] == 0) i++;
    return tlv(0x02, (const unsigned char *)"", (v.p[i] & 0x80) ? 1 : 0, v.p + i, v.n - i);
}

static B get_attr(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE o, CK_ATTRIBUTE_TYPE t)
{
    CK_ATTRIBUTE a = { t, NULL, 0 };
    B r = { NULL, 0 };
    if (h->C_GetAttributeValue(s, o, &a, 1) != CKR_OK || a.ulValueLen == CK_UNAVAILABLE_INFORMATION || !a.ulValueLen)
        return r;
    a.pValue = malloc(a.ulValueLen);
    if (h->C_GetAttributeValue(s, o, &a, 1) != CKR_OK) { free(a.pValue); return r; }
    r.p = a.pValue; r.n = a.ulValueLen;
    return r;
}

static B public_key_info(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE o)
{
    static const unsigned char rsa_alg[] = { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };
    static const unsigned char ec_oid[] = { 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01 };
    B r = { NULL, 0 }, kt = get_attr(s, o, CKA_KEY_TYPE);
    if (kt.n != sizeof(CK_ULONG)) { free(kt.p); return r; }
    CK_KEY_TYPE type = *(CK_ULONG *)kt.p;
    free(kt.p);
    if (type == CKK_RSA) {
        B m = get_attr(s, o, CKA_MODULUS), e = get_attr(s, o, CKA_PUBLIC_EXPONENT);
        if (m.n && e.n) {
            B mi = der_int(m), ei = der_int(e), key = tlv(0x30, mi.p, mi.n, ei.p, ei.n);
            B bits = tlv(0x03, (const unsigned char *)"", 1, key.p, key.n);
            r = tlv(0x30, rsa_alg, sizeof rsa_alg, bits.p, bits.n);
            free(mi.p); free(ei.p); free(key.p); free(bits.p);
        }
        free(m.p); free(e.p);
    } else if (type == CKK_EC) {
        B par = get_attr(s, o, CKA_EC_PARAMS), pt = get_attr(s, o, CKA_EC_POINT);
        if (par.n && pt.n > 2) {
            /* CKA_EC_POINT is the point wrapped in an OCTET STRING */
            size_t off = 0;
            if (pt.p[0] == 0x04 && pt.p[1] < 0x80 && pt.p[1] + 2u == pt.n) off = 2;
            else if (pt.p[0] == 0x04 && pt.p[1] == 0x81 && pt.p[2] + 3u == pt.n) off = 3;
            B alg = tlv(0x30, ec_oid, sizeof ec_oid, par.p, par.n);
            B bits = tlv(0x03, (const unsigned char *)"", 1, pt.p + off, pt.n - off);
            r = tlv(0x30, alg.p, alg.n, bits.p, bits.n);
            free(alg.p); free(bits.p);
        }
        free(par.p); free(pt.p);
    }
    return r;
}

/* ---- the subject Name of a DER certificate, for certificates stored without CKA_SUBJECT ---- */
static size_t der_head(const unsigned char *p, size_t n, size_t *len)
{
    if (n < 2) return 0;
    size_t h = 2, l = p[1];
    if (l & 0x80) {
        size_t k = l & 0x7f;
        if (k < 1 || k > 3 || n < 2 + k) return 0;
        for (l = 0; h < 2 + k; h++) l = (l << 8) | p[h];
    }
    if (h + l > n) return 0;
    *len = l;
    return h;
}

static int cert_subject(const unsigned char *c, size_t n, CK_ATTRIBUTE *subject)
{
    size_t l, h = der_head(c, n, &l);          /* Certificate */
    if (!h || !(h = der_head(c + h, l, &l)))    /* TBSCertificate */
        return 0;
    c += der_head(c, n, &n) + h;
    n = l;
    /* [0] version (optional), serialNumber, signature, issuer, validity, subject */
    for (int field = 0; field < 6; field++) {
        if (!(h = der_head(c, n, &l))) return 0;
        if (field == 0 && c[0] != 0xA0) field++;
        if (field == 5) {
            subject->type = CKA_SUBJECT;
            subject->pValue = (void *)c;
            subject->ulValueLen = h + l;
            return 1;
        }
        c += h + l;
        n -= h + l;
    }
    return 0;
}

static CK_ATTRIBUTE *find_attr(CK_ATTRIBUTE *a, CK_ULONG n, CK_ATTRIBUTE_TYPE t)
{
    for (CK_ULONG i = 0; i < n; i++)
        if (a[i].type == t) return &a[i];
    return NULL;
}

/* ---- searches: the results are collected at C_FindObjectsInit and handed out from here ---- */
#define MAX_SEARCHES 64
static struct { int used; U ses; U *obj; U n, pos; } searches[MAX_SEARCHES];

static int search_of(U ses, int create)
{
    int free_slot = -1;
    for (int i = 0; i < MAX_SEARCHES; i++) {
        if (searches[i].used && searches[i].ses == ses) return i;
        if (!searches[i].used && free_slot < 0) free_slot = i;
    }
    if (!create || free_slot < 0) return -1;
    searches[free_slot].used = 1;
    searches[free_slot].ses = ses;
    return free_slot;
}

static void end_search(int i)
{
    if (i < 0) return;
    free(searches[i].obj);
    memset(&searches[i], 0, sizeof searches[i]);
}

/* ---- mechanisms ---- */
typedef struct { CK_MECHANISM m; union { CK_RSA_PKCS_OAEP_PARAMS oaep; CK_RSA_PKCS_PSS_PARAMS pss; } p; } MECH;

static CK_MECHANISM *in_mechanism(W_MECHANISM *w, MECH *m)
{
    if (!w) return NULL;
    m->m.mechanism = w->mechanism;
    m->m.pParameter = w->pParameter;
    m->m.ulParameterLen = w->ulParameterLen;
    if (w->mechanism == CKM_RSA_PKCS_OAEP && w->pParameter && w->ulParameterLen == sizeof(W_OAEP)) {
        W_OAEP *o = w->pParameter;
        m->p.oaep.hashAlg = o->hashAlg; m->p.oaep.mgf = o->mgf; m->p.oaep.source = o->source;
        m->p.oaep.pSourceData = o->pSourceData; m->p.oaep.ulSourceDataLen = o->ulSourceDataLen;
        m->m.pParameter = &m->p.oaep; m->m.ulParameterLen = sizeof m->p.oaep;
    } else if (w->pParameter && w->ulParameterLen == sizeof(W_PSS) &&
               (w->mechanism == CKM_RSA_PKCS_PSS || w->mechanism == CKM_SHA1_RSA_PKCS_PSS ||
                (w->mechanism >= CKM_SHA256_RSA_PKCS_PSS && w->mechanism <= CKM_SHA224_RSA_PKCS_PSS))) {
        W_PSS *p = w->pParameter;
        m->p.pss.hashAlg = p->hashAlg; m->p.pss.mgf = p->mgf; m->p.pss.sLen = p->sLen;
        m->m.pParameter = &m->p.pss; m->m.ulParameterLen = sizeof m->p.pss;
    }
    return &m->m;
}

static void pad(CK_UTF8CHAR *dst, size_t n, const char *src, size_t len)
{
    memset(dst, ' ', n);
    memcpy(dst, src, len < n ? len : n);
}

/* ---- the calls ---- */
static CK_RV W_Initialize(W_INIT_ARGS *w)
{
    CK_RV rv = load();
    if (rv != CKR_OK) return rv;
    CK_C_INITIALIZE_ARGS a = { 0 };
    if (w) { a.flags = w->flags; a.CreateMutex = w->CreateMutex; a.DestroyMutex = w->DestroyMutex;
             a.LockMutex = w->LockMutex; a.UnlockMutex = w->UnlockMutex; }
    rv = h->C_Initialize(w ? &a : NULL);
    return rv == CKR_CRYPTOKI_ALREADY_INITIALIZED ? CKR_OK : rv;
}

static CK_RV W_Finalize(void *r) { return h->C_Finalize(r); }

static CK_RV W_GetInfo(W_INFO *w)
{
    CK_INFO i;
    CK_RV rv = h->C_GetInfo(&i);
    if (rv != CKR_OK) return rv;
    w->cryptokiVersion = i.cryptokiVersion; w->libraryVersion = i.libraryVersion; w->flags = (U)i.flags;
    memcpy(w->manufacturerID, i.manufacturerID, 32);
    memcpy(w->libraryDescription, i.libraryDescription, 32);
    return rv;
}

static CK_RV W_GetFunctionList(void **pp);

/* Lists of CK_ULONG (slots, mechanisms) narrowed to 32 bits. */
static CK_RV narrow_list(CK_RV rv, CK_ULONG *l, CK_ULONG n, U *out, U *count)
{
    if (rv == CKR_OK && out) {
        if (*count < n) rv = CKR_BUFFER_TOO_SMALL;
        else for (CK_ULONG i = 0; i < n; i++) out[i] = (U)l[i];
    }
    *count = (U)n;
    free(l);
    return rv;
}

static CK_RV W_GetSlotList(CK_BBOOL present, U *list, U *count)
{
    CK_ULONG n = 0;
    CK_RV rv = h->C_GetSlotList(present, NULL, &n);
    CK_ULONG *l = calloc(n + 1, sizeof *l);
    if (rv == CKR_OK && list) rv = h->C_GetSlotList(present, l, &n);
    return narrow_list(rv, l, n, list, count);
}

static CK_RV W_GetMechanismList(U slot, U *list, U *count)
{
    CK_ULONG n = 0;
    CK_RV rv = h->C_GetMechanismList(slot, NULL, &n);
    CK_ULONG *l = calloc(n + 1, sizeof *l);
    if (rv == CKR_OK && list) rv = h->C_GetMechanismList(slot, l, &n);
    return narrow_list(rv, l, n, list, count);
}

static CK_RV W_GetSlotInfo(U slot, W_SLOT_INFO *w)
{
    CK_SLOT_INFO i;
    CK_RV rv = h->C_GetSlotInfo(slot, &i);
    if (rv != CKR_OK) return rv;
    memcpy(w->slotDescription, i.slotDescription, 64);
    memcpy(w->manufacturerID, i.manufacturerID, 32);
    w->flags = (U)i.flags; w->hardwareVersion = i.hardwareVersion; w->firmwareVersion = i.firmwareVersion;
    return rv;
}

static CK_RV W_GetTokenInfo(U slot, W_TOKEN_INFO *w)
{
    CK_TOKEN_INFO i;
    CK_RV rv = h->C_GetTokenInfo(slot, &i);
    if (rv != CKR_OK) return rv;
    memcpy(w->label, i.label, 32);
    memcpy(w->manufacturerID, i.manufacturerID, 32);
    memcpy(w->model, i.model, 16);
    memcpy(w->serialNumber, i.serialNumber, 16);
    memcpy(w->utcTime, i.utcTime, 16);
    w->flags = (U)i.flags;
    w->ulMaxSessionCount = (U)i.ulMaxSessionCount; w->ulSessionCount = (U)i.ulSessionCount;
    w->ulMaxRwSessionCount = (U)i.ulMaxRwSessionCount; w->ulRwSessionCount = (U)i.ulRwSessionCount;
    w->ulMaxPinLen = (U)i.ulMaxPinLen; w->ulMinPinLen = (U)i.ulMinPinLen;
    w->ulTotalPublicMemory = (U)i.ulTotalPublicMemory; w->ulFreePublicMemory = (U)i.ulFreePublicMemory;
    w->ulTotalPrivateMemory = (U)i.ulTotalPrivateMemory; w->ulFreePrivateMemory = (U)i.ulFreePrivateMemory;
    w->hardwareVersion = i.hardwareVersion; w->firmwareVersion = i.firmwareVersion;
    /* a card's own identity: label "Manufacturer/Model" */
    size_t len = 32;
    while (len && i.label[len - 1] == ' ') len--;
    const char *slash = memchr(i.label, '/', len);
    if (slash) {
        size_t m = slash - (const char *)i.label;
        pad(w->manufacturerID, 32, (const char *)i.label, m);
        pad(w->model, 16, slash + 1, len - m - 1);
    }
    return rv;
}

static CK_RV W_GetMechanismInfo(U slot, U type, W_MECHANISM_INFO *w)
{
    CK_MECHANISM_INFO i;
    CK_RV rv = h->C_GetMechanismInfo(slot, type, &i);
    if (rv != CKR_OK) return rv;
    w->ulMinKeySize = (U)i.ulMinKeySize; w->ulMaxKeySize = (U)i.ulMaxKeySize; w->flags = (U)i.flags;
    return rv;
}

static CK_RV W_InitToken(U slot, CK_UTF8CHAR *pin, U len, CK_UTF8CHAR *label) { return h->C_InitToken(slot, pin, len, label); }
static CK_RV W_InitPIN(U s, CK_UTF8CHAR *pin, U len) { return h->C_InitPIN(s, pin, len); }
static CK_RV W_SetPIN(U s, CK_UTF8CHAR *o, U ol, CK_UTF8CHAR *n, U nl) { return h->C_SetPIN(s, o, ol, n, nl); }

static CK_RV W_OpenSession(U slot, U flags, void *app, CK_NOTIFY notify, U *ses)
{
    CK_SESSION_HANDLE s = 0;
    CK_RV rv = h->C_OpenSession(slot, flags, app, notify, &s);
    *ses = (U)s;
    return rv;
}

static CK_RV W_CloseSession(U s) { end_search(search_of(s, 0)); return h->C_CloseSession(s); }
static CK_RV W_CloseAllSessions(U slot) { return h->C_CloseAllSessions(slot); }

static CK_RV W_GetSessionInfo(U s, W_SESSION_INFO *w)
{
    CK_SESSION_INFO i;
    CK_RV rv = h->C_GetSessionInfo(s, &i);
    if (rv != CKR_OK) return rv;
    w->slotID = (U)i.slotID; w->state = (U)i.state; w->flags = (U)i.flags; w->ulDeviceError = (U)i.ulDeviceError;
    return rv;
}

static CK_RV W_GetOperationState(U s, CK_BYTE *st, U *len)
{
    CK_ULONG l = *len;
    CK_RV rv = h->C_GetOperationState(s, st, &l);
    *len = (U)l;
    return rv;
}

static CK_RV W_SetOperationState(U s, CK_BYTE *st, U len, U ek, U ak) { return h->C_SetOperationState(s, st, len, ek, ak); }
static CK_RV W_Login(U s, U user, CK_UTF8CHAR *pin, U len) { return h->C_Login(s, user, pin, len); }
static CK_RV W_Logout(U s) { return h->C_Logout(s); }

static CK_RV W_CreateObject(U s, W_ATTRIBUTE *t, U n, U *obj)
{
    CK_ATTRIBUTE *a = in_template(t, n), *cls = find_attr(a, n, CKA_CLASS), *val = find_attr(a, n, CKA_VALUE);
    CK_ULONG m = n;
    /* a card takes a certificate without CKA_SUBJECT and reads the subject from the value */
    if (cls && cls->pValue && *(CK_ULONG *)cls->pValue == CKO_CERTIFICATE && val && val->pValue &&
        !find_attr(a, n, CKA_SUBJECT) && cert_subject(val->pValue, val->ulValueLen, &a[n]))
        m++;
    CK_OBJECT_HANDLE o = 0;
    CK_RV rv = h->C_CreateObject(s, a, m, &o);
    free_template(a, t, n);
    *obj = (U)o;
    return rv;
}

static CK_RV W_CopyObject(U s, U obj, W_ATTRIBUTE *t, U n, U *newObj)
{
    CK_ATTRIBUTE *a = in_template(t, n);
    CK_OBJECT_HANDLE o = 0;
    CK_RV rv = h->C_CopyObject(s, obj, a, n, &o);
    free_template(a, t, n);
    *newObj = (U)o;
    return rv;
}

static CK_RV W_DestroyObject(U s, U obj) { return h->C_DestroyObject(s, obj); }

static CK_RV W_GetObjectSize(U s, U obj, U *size)
{
    CK_ULONG l = 0;
    CK_RV rv = h->C_GetObjectSize(s, obj, &l);
    *size = (U)l;
    return rv;
}

static CK_RV W_GetAttributeValue(U s, U obj, W_ATTRIBUTE *w, U n)
{
    CK_ATTRIBUTE *a = in_template(w, n);
    U *cap = calloc(n ? n : 1, sizeof *cap);
    for (U i = 0; i < n; i++) cap[i] = w[i].ulValueLen;
    CK_RV rv = h->C_GetAttributeValue(s, obj, a, n);
    int missing = 0;
    for (U i = 0; i < n; i++) {
        if (a[i].ulValueLen == CK_UNAVAILABLE_INFORMATION) w[i].ulValueLen = 0xFFFFFFFF;
        else if (ulong_kind(w[i].type)) {
            w[i].ulValueLen = (U)(a[i].ulValueLen / sizeof(CK_ULONG) * 4);
            if (w[i].pValue)
                for (CK_ULONG j = 0; j < a[i].ulValueLen / sizeof(CK_ULONG) && j < cap[i] / 4; j++)
                    ((U *)w[i].pValue)[j] = (U)((CK_ULONG *)a[i].pValue)[j];
        } else w[i].ulValueLen = (U)a[i].ulValueLen;
        if (w[i].type == CKA_PUBLIC_KEY_INFO && (w[i].ulValueLen == 0 || w[i].ulValueLen == 0xFFFFFFFF)) {
            B spki = public_key_info(s, obj);
            if (spki.n) {
                if (w[i].pValue && cap[i] < spki.n) rv = CKR_BUFFER_TOO_SMALL;
                else if (w[i].pValue) memcpy(w[i].pValue, spki.p, spki.n);
                w[i].ulValueLen = (U)spki.n;
            }
            free(spki.p);
        }
        if (w[i].ulValueLen == 0xFFFFFFFF) missing = 1;
    }
    if (!missing && (rv == CKR_ATTRIBUTE_TYPE_INVALID || rv == CKR_ATTRIBUTE_SENSITIVE)) rv = CKR_OK;
    free(cap);
    free_template(a, w, n);
    return rv;
}

static CK_RV W_SetAttributeValue(U s, U obj, W_ATTRIBUTE *t, U n)
{
    CK_ATTRIBUTE *a = in_template(t, n);
    CK_RV rv = h->C_SetAttributeValue(s, obj, a, n);
    free_template(a, t, n);
    return rv;
}

static CK_RV W_FindObjectsInit(U s, W_ATTRIBUTE *t, U n)
{
    if (search_of(s, 0) >= 0) return CKR_OPERATION_ACTIVE;
    CK_ATTRIBUTE *a = in_template(t, n);
    /* CKA_PUBLIC_KEY_INFO is matched here, SoftHSM searches by the rest */
    CK_ATTRIBUTE *spki = NULL;
    CK_ULONG m = 0;
    CK_ATTRIBUTE *q = calloc(n ? n : 1, sizeof *q);
    for (U i = 0; i < n; i++) {
        if (a[i].type == CKA_PUBLIC_KEY_INFO) spki = &a[i];
        else q[m++] = a[i];
    }
    CK_RV rv = h->C_FindObjectsInit(s, q, m);
    if (rv == CKR_OK) {
        int k = search_of(s, 1);
        if (k < 0) rv = CKR_HOST_MEMORY;
        CK_OBJECT_HANDLE batch[64];
        CK_ULONG got = 0;
        while (rv == CKR_OK && (rv = h->C_FindObjects(s, batch, 64, &got)) == CKR_OK && got) {
            searches[k].obj = realloc(searches[k].obj, (searches[k].n + got) * sizeof(U));
            for (CK_ULONG i = 0; i < got; i++) {
                if (spki) {
                    B v = public_key_info(s, batch[i]);
                    int same = v.n == spki->ulValueLen && !memcmp(v.p, spki->pValue, v.n);
                    free(v.p);
                    if (!same) continue;
                }
                searches[k].obj[searches[k].n++] = (U)batch[i];
            }
        }
        h->C_FindObjectsFinal(s);
        if (rv != CKR_OK) end_search(k);
    }
    free(q);
    free_template(a, t, n);
    return rv;
}

static CK_RV W_FindObjects(U s, U *obj, U max, U *count)
{
    int k = search_of(s, 0);
    if (k < 0) return CKR_OPERATION_NOT_INITIALIZED;
    U c = 0;
    while (c < max && searches[k].pos < searches[k].n) obj[c++] = searches[k].obj[searches[k].pos++];
    *count = c;
    return CKR_OK;
}

static CK_RV W_FindObjectsFinal(U s)
{
    int k = search_of(s, 0);
    if (k < 0) return CKR_OPERATION_NOT_INITIALIZED;
    end_search(k);
    return CKR_OK;
}

/* One-part operations: data in, data out, the output length by pointer. */
#define ONE_PART(NAME)                                                                    \
    static CK_RV W_##NAME(U s, CK_BYTE *in, U inLen, CK_BYTE *out, U *outLen)             \
    {                                                                                     \
        CK_ULONG l = *outLen;                                                             \
        CK_RV rv = h->C_##NAME(s, in, inLen, out, &l);                                    \
        *outLen = (U)l;                                                                   \
        return rv;                                                                        \
    }
ONE_PART(Encrypt)
ONE_PART(Decrypt)
ONE_PART(Digest)
ONE_PART(Sign)

#define INIT(NAME)                                                                        \
    static CK_RV W_##NAME(U s, W_MECHANISM *w, U key)                                     \
    {                                                                                     \
        MECH m;                                                                           \
        return h->C_##NAME(s, in_mechanism(w, &m), key);                                  \
    }
INIT(EncryptInit)
INIT(DecryptInit)
INIT(SignInit)
INIT(VerifyInit)

static CK_RV W_DigestInit(U s, W_MECHANISM *w) { MECH m; return h->C_DigestInit(s, in_mechanism(w, &m)); }
static CK_RV W_Verify(U s, CK_BYTE *d, U dl, CK_BYTE *sig, U sl) { return h->C_Verify(s, d, dl, sig, sl); }

static CK_RV W_GenerateKey(U s, W_MECHANISM *w, W_ATTRIBUTE *t, U n, U *key)
{
    MECH m;
    CK_ATTRIBUTE *a = in_template(t, n);
    CK_OBJECT_HANDLE k = 0;
    CK_RV rv = h->C_GenerateKey(s, in_mechanism(w, &m), a, n, &k);
    free_template(a, t, n);
    *key = (U)k;
    return rv;
}

static CK_RV W_GenerateKeyPair(U s, W_MECHANISM *w, W_ATTRIBUTE *pt, U pn, W_ATTRIBUTE *vt, U vn, U *pub, U *priv)
{
    MECH m;
    CK_ATTRIBUTE *pa = in_template(pt, pn), *va = in_template(vt, vn);
    CK_OBJECT_HANDLE p = 0, v = 0;
    CK_RV rv = h->C_GenerateKeyPair(s, in_mechanism(w, &m), pa, pn, va, vn, &p, &v);
    free_template(pa, pt, pn);
    free_template(va, vt, vn);
    *pub = (U)p; *priv = (U)v;
    return rv;
}

static CK_RV W_WrapKey(U s, W_MECHANISM *w, U wk, U key, CK_BYTE *out, U *outLen)
{
    MECH m;
    CK_ULONG l = *outLen;
    CK_RV rv = h->C_WrapKey(s, in_mechanism(w, &m), wk, key, out, &l);
    *outLen = (U)l;
    return rv;
}

static CK_RV W_UnwrapKey(U s, W_MECHANISM *w, U uk, CK_BYTE *wrapped, U wl, W_ATTRIBUTE *t, U n, U *key)
{
    MECH m;
    CK_ATTRIBUTE *a = in_template(t, n);
    CK_OBJECT_HANDLE k = 0;
    CK_RV rv = h->C_UnwrapKey(s, in_mechanism(w, &m), uk, wrapped, wl, a, n, &k);
    free_template(a, t, n);
    *key = (U)k;
    return rv;
}

static CK_RV W_DeriveKey(U s, W_MECHANISM *w, U base, W_ATTRIBUTE *t, U n, U *key)
{
    MECH m;
    CK_ATTRIBUTE *a = in_template(t, n);
    CK_OBJECT_HANDLE k = 0;
    CK_RV rv = h->C_DeriveKey(s, in_mechanism(w, &m), base, a, n, &k);
    free_template(a, t, n);
    *key = (U)k;
    return rv;
}

static CK_RV W_SeedRandom(U s, CK_BYTE *seed, U len) { return h->C_SeedRandom(s, seed, len); }
static CK_RV W_GenerateRandom(U s, CK_BYTE *out, U len) { return h->C_GenerateRandom(s, out, len); }
static CK_RV W_GetFunctionStatus(U s) { return h->C_GetFunctionStatus(s); }
static CK_RV W_CancelFunction(U s) { return h->C_CancelFunction(s); }

static CK_RV W_WaitForSlotEvent(U flags, U *slot, void *r)
{
    CK_SLOT_ID id = 0;
    CK_RV rv = h->C_WaitForSlotEvent(flags, &id, r);
    *slot = (U)id;
    return rv;
}

static CK_RV W_NotSupported(void) { return CKR_FUNCTION_NOT_SUPPORTED; }

#define NS (void *)W_NotSupported
static W_FUNCTION_LIST functions = { { 2, 20 }, {
    W_Initialize, W_Finalize, W_GetInfo, W_GetFunctionList, W_GetSlotList, W_GetSlotInfo,
    W_GetTokenInfo, W_GetMechanismList, W_GetMechanismInfo, W_InitToken, W_InitPIN, W_SetPIN,
    W_OpenSession, W_CloseSession, W_CloseAllSessions, W_GetSessionInfo, W_GetOperationState,
    W_SetOperationState, W_Login, W_Logout, W_CreateObject, W_CopyObject, W_DestroyObject,
    W_GetObjectSize, W_GetAttributeValue, W_SetAttributeValue, W_FindObjectsInit, W_FindObjects,
    W_FindObjectsFinal, W_EncryptInit, W_Encrypt, NS, NS, W_DecryptInit, W_Decrypt, NS, NS,
    W_DigestInit, W_Digest, NS, NS, NS, W_SignInit, W_Sign, NS, NS, NS, NS, W_VerifyInit, W_Verify,
    NS, NS, NS, NS, NS, NS, NS, NS, W_GenerateKey, W_GenerateKeyPair, W_WrapKey, W_UnwrapKey,
    W_DeriveKey, W_SeedRandom, W_GenerateRandom, W_GetFunctionStatus, W_CancelFunction,
    W_WaitForSlotEvent } };

static CK_RV W_GetFunctionList(void **pp)
{
    if (!pp) return CKR_ARGUMENTS_BAD;
    *pp = &functions;
    return CKR_OK;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR pp)
{
    CK_RV rv = load();
    return rv == CKR_OK ? W_GetFunctionList((void **)pp) : rv;
}
