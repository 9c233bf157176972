/*
 * ort_adapter.c - a stand-in "onnxruntime.dll" for running the Windows build's
 * ONNX Runtime calls on Linux (Mono). It is NOT onnxruntime itself.
 *
 * Built as an ELF shared object named onnxruntime.dll and put beside
 * PhotoEditor.exe, next to the real Linux libonnxruntime.so (NuGet package
 * Microsoft.ML.OnnxRuntime 1.20.1, runtimes/linux-x64 or linux-arm64/native/).
 * src/Ort.cs loads it through LoadLibraryW/GetProcAddress, calls
 * OrtGetApiBase()->GetApi(17) and then calls the C API by slot index.
 *
 * The only difference between the two builds that matters to Ort.cs is
 * ORTCHAR_T: wchar_t (UTF-16) on Windows, char (UTF-8) on Linux. Of the API
 * functions Ort.cs calls (slots 2 3 7 9 10 23 24 30 31 36 37 49 51 69 78 93 96
 * 100) only CreateSession (slot 7) takes an ORTCHAR_T*: its model path, which
 * Ort.cs marshals as LPWStr, i.e. 2-byte UTF-16 units. So this file copies the
 * real version-17 OrtApi table into a table of its own, puts a wrapper that
 * converts that path to UTF-8 in slot 7, and hands out that table.
 *
 * Build: gcc -shared -fPIC -O2 -o onnxruntime.dll stubs/ort_adapter.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The few onnxruntime_c_api.h types needed, declared here (all pointers). */
typedef struct OrtStatus OrtStatus;
typedef void (*OrtFn)(void);                       /* one slot of the OrtApi table */
typedef struct OrtApiBase {
    const OrtFn *(*GetApi)(uint32_t version);      /* really: const OrtApi* */
    const char *(*GetVersionString)(void);
} OrtApiBase;

enum {
    API_VERSION = 17,
    /* Slots in OrtApi for version 17 (1.17 ends with KernelContext_ParallelFor, slot 274). */
    API_SLOTS = 275,
    SLOT_CREATE_STATUS = 0,   /* OrtStatus* CreateStatus(OrtErrorCode, const char*) */
    SLOT_CREATE_SESSION = 7,  /* OrtStatus* CreateSession(env, const ORTCHAR_T*, opts, OrtSession**) */
    ORT_FAIL = 1
};

typedef OrtStatus *(*CreateSessionFn)(const void *env, const char *path, const void *opts, void **out);
typedef OrtStatus *(*CreateStatusFn)(int code, const char *msg);

static OrtFn table[API_SLOTS];
static const OrtApiBase *real_base;
static CreateSessionFn real_create_session;
static pthread_once_t once = PTHREAD_ONCE_INIT;

/* UTF-16 (2-byte units, NUL-terminated) to a malloc'd UTF-8 string; bad surrogates become U+FFFD. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;   /* 3 bytes per unit covers pairs (4 bytes per 2 units) */
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Slot 7: the Windows-style CreateSession, whose model path is UTF-16. */
static OrtStatus *create_session_w(const void *env, const uint16_t *path, const void *opts, void **out)
{
    if (!path) return real_create_session(env, NULL, opts, out);   /* let onnxruntime report it */
    char *p = utf16_to_utf8(path);
    if (!p) return ((CreateStatusFn)table[SLOT_CREATE_STATUS])(ORT_FAIL, "ort_adapter: out of memory");
    OrtStatus *st = real_create_session(env, p, opts, out);
    free(p);
    return st;
}

/* Loads libonnxruntime.so from this file's own folder, else by plain name; fills the table. */
static void load(void)
{
    void *h = NULL;
    Dl_info info;
    if (dladdr((void *)load, &info) && info.dli_fname) {
        const char *slash = strrchr(info.dli_fname, '/');
        if (slash) {
            char path[4096];
            snprintf(path, sizeof path, "%.*s/libonnxruntime.so", (int)(slash - info.dli_fname), info.dli_fname);
            h = dlopen(path, RTLD_NOW | RTLD_LOCAL);
        }
    }
    if (!h) h = dlopen("libonnxruntime.so", RTLD_NOW | RTLD_LOCAL);
    if (!h) { fprintf(stderr, "ort_adapter: cannot load libonnxruntime.so: %s\n", dlerror()); return; }
    const OrtApiBase *(*get_base)(void) = (const OrtApiBase *(*)(void))dlsym(h, "OrtGetApiBase");
    const OrtApiBase *b = get_base ? get_base() : NULL;
    const OrtFn *api = b ? b->GetApi(API_VERSION) : NULL;
    if (!api) { fprintf(stderr, "ort_adapter: libonnxruntime.so gives no API version %d\n", API_VERSION); return; }
    memcpy(table, api, sizeof table);
    real_create_session = (CreateSessionFn)api[SLOT_CREATE_SESSION];
    table[SLOT_CREATE_SESSION] = (OrtFn)create_session_w;
    real_base = b;
}

/* Any version up to 17 gets the adapted table (OrtApi only grows); later ones are not offered. */
static const OrtFn *get_api(uint32_t version)
{
    pthread_once(&once, load);
    return real_base && version >= 1 && version <= API_VERSION ? table : NULL;
}

static const char *get_version_string(void)
{
    pthread_once(&once, load);
    return real_base ? real_base->GetVersionString() : "ort_adapter (libonnxruntime.so not loaded)";
}

static const OrtApiBase base = { get_api, get_version_string };

__attribute__((visibility("default"))) const OrtApiBase *OrtGetApiBase(void)
{
    return &base;
}
