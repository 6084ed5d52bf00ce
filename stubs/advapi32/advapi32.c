/*
 * Stand-in for the Windows Credential Manager part of advapi32.dll: CredWriteW, CredReadW,
 * CredDeleteW and CredFree over a file store, so that TorveNor's P/Invokes run under Mono (Mono
 * finds libadvapi32.so beside the assembly for "advapi32.dll").
 * The store is the file named by ADVAPI32_CREDENTIAL_STORE, else ~/.advapi32-credentials; it holds
 * one record per (target name, type): type, persist, then target name, comment, target alias and
 * user name as UTF-16 strings, then the blob, each prefixed by its length (UINT32_MAX for NULL).
 * Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

/* The CREDENTIALW layout, as CredentialManagement.CREDENTIAL marshals it. */
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

/* One stored credential: its fields as length-prefixed byte runs. */
typedef struct { uint32_t type, persist; uint32_t len[5]; uint8_t *data[5]; } record;
enum { TARGET, COMMENT, ALIAS, USER, BLOB, FIELDS };
#define NONE UINT32_MAX

static const char *store_path(void)
{
    static char path[4096];
    const char *env = getenv("ADVAPI32_CREDENTIAL_STORE");
    if (env && *env)
        return env;
    snprintf(path, sizeof path, "%s/.advapi32-credentials", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

static uint32_t wlen(const WCHAR *s)
{
    uint32_t n = 0;
    if (!s)
        return NONE;
    while (s[n])
        n++;
    return n * sizeof(WCHAR);
}

static int same_target(const record *r, const WCHAR *target, uint32_t type)
{
    return r->type == type && r->len[TARGET] == wlen(target) && memcmp(r->data[TARGET], target, r->len[TARGET]) == 0;
}

static void free_records(record *r, size_t n)
{
    for (size_t i = 0; i < n; i++)
        for (int f = 0; f < FIELDS; f++)
            free(r[i].data[f]);
    free(r);
}

static record *load(size_t *count)
{
    record *r = NULL, cur;
    size_t n = 0;
    FILE *f = fopen(store_path(), "rb");
    while (f && fread(&cur.type, 4, 1, f) == 1 && fread(&cur.persist, 4, 1, f) == 1) {
        int ok = 1;
        for (int i = 0; i < FIELDS; i++) {
            cur.data[i] = NULL;
            if (ok && fread(&cur.len[i], 4, 1, f) != 1)
                ok = 0;
            if (ok && cur.len[i] != NONE) {
                cur.data[i] = malloc(cur.len[i] + 1);
                ok = fread(cur.data[i], 1, cur.len[i], f) == cur.len[i];
            }
        }
        if (!ok) {
            for (int i = 0; i < FIELDS; i++)
                free(cur.data[i]);
            break;
        }
        r = realloc(r, (n + 1) * sizeof *r);
        r[n++] = cur;
    }
    if (f)
        fclose(f);
    *count = n;
    return r;
}

static int save(record *r, size_t n)
{
    FILE *f = fopen(store_path(), "wb");
    if (!f)
        return 0;
    for (size_t i = 0; i < n; i++) {
        fwrite(&r[i].type, 4, 1, f);
        fwrite(&r[i].persist, 4, 1, f);
        for (int k = 0; k < FIELDS; k++) {
            fwrite(&r[i].len[k], 4, 1, f);
            if (r[i].len[k] != NONE)
                fwrite(r[i].data[k], 1, r[i].len[k], f);
        }
    }
    return fclose(f) == 0;
}

/* Removes the record of (target, type), if any; returns whether one was there. */
static int remove_record(record *r, size_t *n, const WCHAR *target, uint32_t type)
{
    for (size_t i = 0; i < *n; i++) {
        if (same_target(&r[i], target, type)) {
            for (int f = 0; f < FIELDS; f++)
                free(r[i].data[f]);
            r[i] = r[--*n];
            return 1;
        }
    }
    return 0;
}

static uint8_t *copy(const void *src, uint32_t len)
{
    uint8_t *dst = NULL;
    if (len != NONE) {
        dst = malloc(len + 1);
        memcpy(dst, src, len);
    }
    return dst;
}

int CredWriteW(const CREDENTIALW *cred, uint32_t flags)
{
    size_t n;
    record *r = load(&n);
    (void)flags;
    remove_record(r, &n, cred->TargetName, cred->Type);
    r = realloc(r, (n + 1) * sizeof *r);
    record *w = &r[n++];
    const WCHAR *strings[] = { cred->TargetName, cred->Comment, cred->TargetAlias, cred->UserName };
    w->type = cred->Type;
    w->persist = cred->Persist;
    for (int i = 0; i < BLOB; i++) {
        w->len[i] = wlen(strings[i]);
        w->data[i] = copy(strings[i], w->len[i]);
    }
    w->len[BLOB] = cred->CredentialBlob ? cred->CredentialBlobSize : NONE;
    w->data[BLOB] = copy(cred->CredentialBlob, w->len[BLOB]);
    int ok = save(r, n);
    free_records(r, n);
    return ok;
}

/* The struct, its strings and its blob come in one block, which CredFree releases. */
int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    size_t n, size = sizeof(CREDENTIALW);
    record *r = load(&n), *found = NULL;
    (void)flags;
    *out = NULL;
    for (size_t i = 0; i < n && !found; i++)
        if (same_target(&r[i], target, type))
            found = &r[i];
    if (found) {
        for (int i = 0; i < FIELDS; i++)
            size += (found->len[i] == NONE ? 0 : found->len[i]) + sizeof(WCHAR);
        CREDENTIALW *c = calloc(1, size);
        uint8_t *p = (uint8_t *)(c + 1);
        uint8_t **dst[] = { (uint8_t **)&c->TargetName, (uint8_t **)&c->Comment, (uint8_t **)&c->TargetAlias, (uint8_t **)&c->UserName, &c->CredentialBlob };
        c->Type = found->type;
        c->Persist = found->persist;
        for (int i = 0; i < FIELDS; i++) {
            if (found->len[i] == NONE)
                continue;
            memcpy(p, found->data[i], found->len[i]);
            *dst[i] = p;
            p += found->len[i] + sizeof(WCHAR);
        }
        c->CredentialBlobSize = found->len[BLOB] == NONE ? 0 : found->len[BLOB];
        *out = c;
    }
    free_records(r, n);
    return found != NULL;
}

int CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags)
{
    size_t n;
    record *r = load(&n);
    (void)flags;
    int found = remove_record(r, &n, target, type);
    int ok = found && save(r, n);
    free_records(r, n);
    return ok;
}

void CredFree(void *buffer)
{
    free(buffer);
}
