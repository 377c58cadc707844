/* Stand-in for Windows' fwpuclnt.dll (Windows Filtering Platform user-mode API), built as a Linux
 * shared library named fwpuclnt.dll so WfpKillSwitch's DllImport("fwpuclnt.dll") loads it from the
 * service's base directory. It implements only the functions WfpKillSwitch imports, accepts the
 * calls (0 = ERROR_SUCCESS), hands out engine handles and filter ids, and appends one line per call
 * to the file named by env DALSAVIK_WFP_LOG (nothing is logged when it is unset). It filters no
 * traffic. Structs mirror the ones WfpKillSwitch marshals (same field order as <fwpmtypes.h>). */
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t *name, *description; } DISPLAY_DATA;
typedef struct { uint32_t size; uint8_t *data; } BYTE_BLOB;
typedef struct { uint32_t type; union { uint64_t u64; void *ptr; uint32_t u32; uint16_t u16; uint8_t u8; } v; } VALUE;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags, txnWaitTimeout, processId; void *sid; uint16_t *username; int32_t kernelMode; } SESSION;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; GUID *providerKey; BYTE_BLOB providerData; uint16_t weight; } SUBLAYER;
typedef struct { GUID field; uint32_t match; VALUE value; } CONDITION;
typedef struct { uint32_t type; GUID filterType; } ACTION;
typedef struct {
    GUID key; DISPLAY_DATA display; uint32_t flags; GUID *providerKey; BYTE_BLOB providerData; GUID layer;
    GUID subLayer; VALUE weight; uint32_t numConditions; CONDITION *conditions; ACTION action;
    uint64_t context[2]; void *reserved; uint64_t filterId; VALUE effectiveWeight;
} FILTER;
typedef struct { uint64_t id; int txn; } ENGINE;

#define FWP_E_TXN_IN_PROGRESS 0x8032000Cu
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
static uint64_t next_engine, next_filter;

static void record(const char *format, ...)
{
    const char *path = getenv("DALSAVIK_WFP_LOG");
    if (!path || !*path) return;
    char line[4096]; va_list args; va_start(args, format);
    int n = vsnprintf(line, sizeof line - 1, format, args); va_end(args);
    if (n < 0) return;
    if (n > (int)sizeof line - 2) n = sizeof line - 2;
    line[n++] = '\n';
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd >= 0) { (void)!write(fd, line, n); close(fd); }
}

static char *guid(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
        g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    return out;
}

/* UTF-16 to ASCII ('?' for the rest), enough for file names and display names in the log. */
static void narrow(const uint16_t *text, size_t count, char *out, size_t size)
{
    size_t i = 0;
    for (; text && i < count && i + 1 < size && text[i]; i++) out[i] = text[i] < 128 ? (char)text[i] : '?';
    out[i] = 0;
}

static void hex(const uint8_t *bytes, size_t count, char *out)
{
    for (size_t i = 0; i < count; i++) sprintf(out + 2 * i, "%02x", bytes[i]);
    out[2 * count] = 0;
}

/* Renders an FWP_VALUE0 of the types WfpKillSwitch uses (UINT8/16/32, V6 address, blob, v4/v6 mask). */
static void value(const VALUE *v, char *out)
{
    const uint32_t *mask = v->v.ptr; const BYTE_BLOB *blob = v->v.ptr;
    switch (v->type) {
    case 1: sprintf(out, "%u", v->v.u8); break;
    case 2: sprintf(out, "%u", v->v.u16); break;
    case 3: sprintf(out, "0x%08x", v->v.u32); break;
    case 11: hex(v->v.ptr, 16, out); break;
    case 12: narrow((const uint16_t *)blob->data, blob->size / 2, out, 1024); break;
    case 0x100: sprintf(out, "0x%08x/0x%08x", mask[0], mask[1]); break;
    case 0x101: hex(v->v.ptr, 16, out); sprintf(out + 32, "/%u", ((const uint8_t *)v->v.ptr)[16]); break;
    default: strcpy(out, "?");
    }
}

uint32_t FwpmEngineOpen0(const uint16_t *server, uint32_t authn, void *identity, const SESSION *session, void **engine)
{
    ENGINE *e = calloc(1, sizeof *e);
    if (!e) return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    e->id = __atomic_add_fetch(&next_engine, 1, __ATOMIC_SEQ_CST);
    char name[256]; narrow(session ? session->display.name : NULL, 255, name, sizeof name);
    record("engine_open engine=%llu flags=%u name=%s", (unsigned long long)e->id, session ? session->flags : 0, name);
    *engine = e;
    return 0;
}

uint32_t FwpmEngineClose0(void *engine)
{
    ENGINE *e = engine;
    record("engine_close engine=%llu%s", (unsigned long long)e->id, e->txn ? " txn_discarded" : "");
    free(e);
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags)
{
    ENGINE *e = engine;
    if (e->txn) return FWP_E_TXN_IN_PROGRESS;
    e->txn = 1; record("transaction_begin engine=%llu", (unsigned long long)e->id);
    return 0;
}

static uint32_t end(ENGINE *e, const char *what)
{
    if (!e->txn) return FWP_E_NO_TXN_IN_PROGRESS;
    e->txn = 0; record("%s engine=%llu", what, (unsigned long long)e->id);
    return 0;
}
uint32_t FwpmTransactionCommit0(void *engine) { return end(engine, "transaction_commit"); }
uint32_t FwpmTransactionAbort0(void *engine) { return end(engine, "transaction_abort"); }

uint32_t FwpmSubLayerAdd0(void *engine, const SUBLAYER *s, void *security)
{
    char key[40];
    record("sublayer_add engine=%llu key=%s weight=%u", (unsigned long long)((ENGINE *)engine)->id, guid(&s->key, key), s->weight);
    return 0;
}

uint32_t FwpmFilterAdd0(void *engine, const FILTER *f, void *security, uint64_t *id)
{
    char layer[40], sub[40], field[40] = "-", text[1100] = "-", name[256];
    uint64_t filter = __atomic_add_fetch(&next_filter, 1, __ATOMIC_SEQ_CST);
    if (f->numConditions > 0) { guid(&f->conditions[0].field, field); value(&f->conditions[0].value, text); }
    narrow(f->display.name, 255, name, sizeof name);
    record("filter_add engine=%llu id=%llu layer=%s sublayer=%s action=0x%04x weight=%u conditions=%u field=%s match=%u value_type=%u value=%s name=%s",
        (unsigned long long)((ENGINE *)engine)->id, (unsigned long long)filter, guid(&f->layer, layer), guid(&f->subLayer, sub),
        f->action.type, f->weight.v.u8, f->numConditions, field, f->numConditions ? f->conditions[0].match : 0,
        f->numConditions ? f->conditions[0].value.type : 0, text, name);
    if (id) *id = filter;
    return 0;
}

/* The app id is an FWP_BYTE_BLOB holding the UTF-16 file name (with its terminator) in one block. */
uint32_t FwpmGetAppIdFromFileName0(const uint16_t *file, BYTE_BLOB **appId)
{
    size_t count = 0; while (file[count]) count++;
    BYTE_BLOB *blob = malloc(sizeof *blob + (count + 1) * 2);
    if (!blob) return 8;
    blob->size = (uint32_t)(count + 1) * 2; blob->data = (uint8_t *)(blob + 1);
    memcpy(blob->data, file, blob->size);
    *appId = blob;
    return 0;
}

void FwpmFreeMemory0(void **memory)
{
    if (memory && *memory) { free(*memory); *memory = NULL; }
}
