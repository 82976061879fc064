/*
 * STAND-IN for Windows TAPI (tapi32.dll) and the phone system behind it, which are not here.
 * Built by stubs/tapi32/tapi32.targets as libtapi32.so into each output folder, where Mono's
 * DllImport("tapi32.dll") finds it. It exports the calls 001, 002 and 004 import (plain C, UTF-16
 * strings, TAPI handles as 32-bit values, LINEMESSAGE 40 bytes on x64) and simulates a few line devices.
 * Every process that loads it is a TAPI of its own; only the control file below is shared.
 *
 * Lines: TAPI32_LINES lists the line devices, separated by ';', each "Name" or "Name=Number"
 *   (device 0 is the first). Default: "Zentrale=20;Vertrieb=21;Service=22".
 *
 * Injection: TAPI32_CONTROL names a control file (default /tmp/tapi32-control). Every process that has
 *   TAPI initialised reads the lines appended to it after lineInitializeExW (about every 100 ms while it
 *   waits in lineGetMessage) and applies them to its open lines, so each process with the line open sees
 *   the event. One command per line:
 *     ring DEVICE CALLER [CALLED] [via=REDIRECTING] [name=CALLER NAME]
 *         an outside call rings on DEVICE (CALLER "-" = withheld; CALLED defaults to the line number;
 *         name= takes the rest of the line)
 *     connect DEVICE   the far end answers the outgoing calls on DEVICE (RINGBACK -> CONNECTED)
 *     hangup DEVICE    the far end hangs up every call on DEVICE (DISCONNECTED, then IDLE)
 *   Example: echo 'ring 1 030123456 21 name=Erika Muster' >> "$TAPI32_CONTROL"
 *
 * Messages: a ring gives LINE_APPNEWCALL (hLine, P2=hCall, P3=privilege) and LINE_CALLSTATE OFFERING.
 * lineAnswer, lineDrop, lineRedirectW and lineMakeCallW return a request id; about 100 ms later
 * LINE_REPLY (P1=id, P2=result) arrives, followed by the new call states: answer -> CONNECTED and
 * LINE_CALLINFO (connected id); drop -> IDLE; redirect -> IDLE with the redirection id set; dial ->
 * DIALING, RINGBACK (lphCall is written before the reply). lineGetCallInfoW fills LINECALLINFO with
 * caller, called, connected, redirection and redirecting ids and names after its fixed part.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define LINEERR_BADDEVICEID 0x80000002
#define LINEERR_INCOMPATIBLEAPIVERSION 0x8000000C
#define LINEERR_INVALAPPHANDLE 0x80000014
#define LINEERR_INVALCALLHANDLE 0x80000018
#define LINEERR_INVALCALLSTATE 0x8000001C
#define LINEERR_INVALLINEHANDLE 0x8000002B
#define LINEERR_INVALPOINTER 0x80000035
#define LINEERR_INVALPRIVSELECT 0x80000036
#define LINEERR_NOMEM 0x80000044
#define LINEERR_NOTOWNER 0x80000046
#define LINEERR_OPERATIONFAILED 0x80000048
#define LINEERR_STRUCTURETOOSMALL 0x8000004D
#define LINEERR_INVALADDRESS 0x80000010

enum { LINE_CALLINFO = 1, LINE_CALLSTATE = 2, LINE_REPLY = 12, LINE_APPNEWCALL = 23 };
enum { IDLE = 1, OFFERING = 2, ACCEPTED = 4, DIALING = 0x10, RINGBACK = 0x20, CONNECTED = 0x100, PROCEEDING = 0x200, DISCONNECTED = 0x4000 };
enum { PRIV_NONE = 1, PRIV_MONITOR = 2, PRIV_OWNER = 4 };
enum { INFO_CONNECTEDID = 0x20000 };

typedef struct { DWORD hDevice, dwMessageID; uintptr_t dwCallbackInstance, dwParam1, dwParam2, dwParam3; } LINEMESSAGE;
typedef struct { DWORD dwTotalSize, dwNeededSize, dwUsedSize, dwOptions; } LINEINITIALIZEEXPARAMS_HEAD;

#define MAXLINES 16
#define MAXAPPS 32
#define MAXOPEN 128
#define MAXCALLS 512
#define QUEUE 256
#define NUM 64
#define DEVCAPS_FIXED 236   /* LINEDEVCAPS fixed part (TAPI 2.x) */
#define CALLINFO_FIXED 324  /* LINECALLINFO fixed part (TAPI 2.x); the code reads the first 208 bytes */

typedef struct { LINEMESSAGE m; struct timespec due; } Queued;
typedef struct { DWORD handle; int used; Queued q[QUEUE]; int head, count; } App;
typedef struct { DWORD handle, app, device, privileges; uintptr_t instance; int used; } Open;
typedef struct {
    DWORD handle, line, device, app, state, privilege, origin, reason, callId; int used;
    WCHAR caller[NUM], callerName[NUM], called[NUM], calledName[NUM], connected[NUM], connectedName[NUM],
          redirection[NUM], redirectionName[NUM], redirecting[NUM], redirectingName[NUM];
} Call;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static App apps[MAXAPPS];
static Open opens[MAXOPEN];
static Call calls[MAXCALLS];
static WCHAR lineName[MAXLINES][NUM], lineNumber[MAXLINES][NUM];
static DWORD lineCount, nextHandle = 0x10000, nextRequest = 1, nextCallId = 1000;
static long controlOffset;

/* UTF-8 text to a NUL-terminated UTF-16 copy (BMP only), cut at max-1 units. */
static void widen(WCHAR *dst, const char *src, size_t len, int max)
{
    int n = 0; const unsigned char *s = (const unsigned char *)src, *e = s + len;
    while (s < e && *s && n < max - 1) {
        unsigned c = *s++;
        if (c >= 0xE0 && s + 1 < e) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s < e) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        dst[n++] = (WCHAR)c;
    }
    dst[n] = 0;
}
static void wcopy(WCHAR *dst, const WCHAR *src) { int n = 0; if (src) while (src[n] && n < NUM - 1) { dst[n] = src[n]; n++; } dst[n] = 0; }
static size_t wbytes(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n ? (n + 1) * 2 : 0; }

static const char *controlPath(void) { const char *p = getenv("TAPI32_CONTROL"); return p && *p ? p : "/tmp/tapi32-control"; }

static void loadLines(void)
{
    if (lineCount) return;
    const char *spec = getenv("TAPI32_LINES");
    if (!spec || !*spec) spec = "Zentrale=20;Vertrieb=21;Service=22";
    while (*spec && lineCount < MAXLINES) {
        const char *end = strchr(spec, ';'); if (!end) end = spec + strlen(spec);
        const char *eq = memchr(spec, '=', end - spec);
        widen(lineName[lineCount], spec, (eq ? eq : end) - spec, NUM);
        if (eq) widen(lineNumber[lineCount], eq + 1, end - eq - 1, NUM);
        lineCount++;
        spec = *end ? end + 1 : end;
    }
}

static App *findApp(DWORD h) { for (int i = 0; i < MAXAPPS; i++) if (apps[i].used && apps[i].handle == h) return &apps[i]; return NULL; }
static Open *findOpen(DWORD h) { for (int i = 0; i < MAXOPEN; i++) if (opens[i].used && opens[i].handle == h) return &opens[i]; return NULL; }
static Call *findCall(DWORD h) { for (int i = 0; i < MAXCALLS; i++) if (calls[i].used && calls[i].handle == h) return &calls[i]; return NULL; }

/* Queues a message for the app that owns line o; delay in ms keeps async results after the request returns. */
static void post(Open *o, DWORD device, DWORD msg, uintptr_t p1, uintptr_t p2, uintptr_t p3, int delay)
{
    App *a = findApp(o->app);
    if (!a || a->count == QUEUE) return;
    Queued *q = &a->q[(a->head + a->count++) % QUEUE];
    q->m = (LINEMESSAGE){ device, msg, o->instance, p1, p2, p3 };
    clock_gettime(CLOCK_MONOTONIC, &q->due);
    q->due.tv_nsec += (long)delay * 1000000L;
    if (q->due.tv_nsec >= 1000000000L) { q->due.tv_sec++; q->due.tv_nsec -= 1000000000L; }
    pthread_cond_broadcast(&cv);
}
static void setState(Call *c, DWORD state, DWORD mode, int delay)
{
    Open *o = findOpen(c->line);
    c->state = state;
    if (o) post(o, c->handle, LINE_CALLSTATE, state, mode, 0, delay);
}
static Call *newCall(Open *o, DWORD privilege)
{
    for (int i = 0; i < MAXCALLS; i++) if (!calls[i].used) {
        Call *c = &calls[i];
        memset(c, 0, sizeof *c);
        c->used = 1; c->handle = ++nextHandle; c->line = o->handle; c->device = o->device; c->app = o->app;
        c->privilege = privilege; c->callId = ++nextCallId; c->reason = 1; /* DIRECT */
        return c;
    }
    return NULL;
}

/* ring DEVICE CALLER [CALLED] [via=NUMBER] [name=TEXT] | connect DEVICE | hangup DEVICE */
static void command(char *text)
{
    char *name = strstr(text, "name="), *save = NULL;
    if (name) { *name = 0; name += 5; }
    char *verb = strtok_r(text, " \t", &save), *dev = strtok_r(NULL, " \t", &save);
    if (!verb || !dev || *verb == '#') return;
    DWORD device = (DWORD)strtoul(dev, NULL, 10);
    if (device >= lineCount) return;
    if (!strcmp(verb, "ring")) {
        char *caller = strtok_r(NULL, " \t", &save), *called = NULL, *via = NULL, *t;
        while ((t = strtok_r(NULL, " \t", &save))) { if (!strncmp(t, "via=", 4)) via = t + 4; else called = t; }
        for (int i = 0; i < MAXOPEN; i++) {
            Open *o = &opens[i];
            if (!o->used || o->device != device) continue;
            DWORD priv = (o->privileges & PRIV_OWNER) ? PRIV_OWNER : PRIV_MONITOR;
            Call *c = newCall(o, priv);
            if (!c) return;
            c->origin = 4; /* EXTERNAL */
            if (caller && strcmp(caller, "-")) widen(c->caller, caller, strlen(caller), NUM);
            if (name) widen(c->callerName, name, strlen(name), NUM);
            if (called) widen(c->called, called, strlen(called), NUM); else wcopy(c->called, lineNumber[device]);
            wcopy(c->calledName, lineName[device]);
            if (via) { widen(c->redirecting, via, strlen(via), NUM); c->reason = 8; /* FWDUNCOND */ }
            post(o, o->handle, LINE_APPNEWCALL, 0, c->handle, priv, 0);
            setState(c, OFFERING, 0, 0);
        }
        return;
    }
    for (int i = 0; i < MAXCALLS; i++) {
        Call *c = &calls[i];
        if (!c->used || c->device != device || c->state == IDLE) continue;
        if (!strcmp(verb, "connect") && (c->state == RINGBACK || c->state == DIALING || c->state == PROCEEDING)) {
            wcopy(c->connected, c->called);
            setState(c, CONNECTED, 0, 0);
            Open *o = findOpen(c->line); if (o) post(o, c->handle, LINE_CALLINFO, INFO_CONNECTEDID, 0, 0, 0);
        } else if (!strcmp(verb, "hangup") && c->state != DISCONNECTED) {
            setState(c, DISCONNECTED, 1 /* NORMAL */, 0);
            setState(c, IDLE, 0, 0);
        }
    }
}

/* Applies the control lines appended since the last look. Called with mu held. */
static void pollControl(void)
{
    FILE *f = fopen(controlPath(), "rb");
    if (!f) return;
    struct stat st;
    if (fstat(fileno(f), &st) == 0 && st.st_size < controlOffset) controlOffset = 0;
    if (fseek(f, controlOffset, SEEK_SET) == 0) {
        char buf[512];
        while (fgets(buf, sizeof buf, f)) {
            size_t n = strlen(buf);
            if (n == 0 || buf[n - 1] != '\n') break; /* incomplete line: read again next time */
            controlOffset += (long)n;
            buf[n - 1] = 0; if (n > 1 && buf[n - 2] == '\r') buf[n - 2] = 0;
            command(buf);
        }
    }
    fclose(f);
}

int lineInitializeExW(DWORD *app, void *instance, void *callback, const WCHAR *name, DWORD *devices, DWORD *version, LINEINITIALIZEEXPARAMS_HEAD *p)
{
    (void)instance; (void)callback; (void)name;
    if (!app || !devices || !version || !p) return (int)LINEERR_INVALPOINTER;
    pthread_mutex_lock(&mu);
    loadLines();
    int active = 0, slot = -1;
    for (int i = 0; i < MAXAPPS; i++) { if (apps[i].used) active = 1; else if (slot < 0) slot = i; }
    if (slot < 0) { pthread_mutex_unlock(&mu); return (int)LINEERR_NOMEM; }
    /* The first app of a process starts reading the control file at its current end. */
    if (!active) { struct stat st; controlOffset = stat(controlPath(), &st) == 0 ? (long)st.st_size : 0; }
    memset(&apps[slot], 0, sizeof apps[slot]);
    apps[slot].used = 1; apps[slot].handle = ++nextHandle;
    *app = apps[slot].handle; *devices = lineCount;
    if (*version > 0x20002) *version = 0x20002;
    pthread_mutex_unlock(&mu);
    return 0;
}

int lineNegotiateAPIVersion(DWORD app, DWORD device, DWORD low, DWORD high, DWORD *version, void *ext)
{
    pthread_mutex_lock(&mu);
    int ok = findApp(app) != NULL;
    pthread_mutex_unlock(&mu);
    if (!ok) return (int)LINEERR_INVALAPPHANDLE;
    if (device >= lineCount) return (int)LINEERR_BADDEVICEID;
    if (high < 0x10004 || low > 0x20002) return (int)LINEERR_INCOMPATIBLEAPIVERSION;
    if (!version) return (int)LINEERR_INVALPOINTER;
    *version = high > 0x20002 ? 0x20002 : high;
    if (ext) memset(ext, 0, 16);
    return 0;
}

/* Appends a UTF-16 string to a variable-size TAPI structure and sets its size/offset fields. */
static void putString(unsigned char *base, DWORD *used, DWORD total, DWORD *needed, int sizeField, const WCHAR *s)
{
    DWORD n = (DWORD)wbytes(s);
    if (!n) return;
    *needed += n;
    if (*used + n > total) return;
    memcpy(base + *used, s, n);
    ((DWORD *)base)[sizeField] = n; ((DWORD *)base)[sizeField + 1] = *used;
    *used += n;
}

int lineGetDevCapsW(DWORD app, DWORD device, DWORD version, DWORD ext, void *caps)
{
    (void)version; (void)ext;
    if (!caps) return (int)LINEERR_INVALPOINTER;
    DWORD *d = caps, total = d[0];
    if (total < DEVCAPS_FIXED) return (int)LINEERR_STRUCTURETOOSMALL;
    pthread_mutex_lock(&mu);
    int ok = findApp(app) != NULL;
    pthread_mutex_unlock(&mu);
    if (!ok) return (int)LINEERR_INVALAPPHANDLE;
    if (device >= lineCount) return (int)LINEERR_BADDEVICEID;
    static const WCHAR provider[] = { 't','a','p','i','3','2',' ','S','t','a','n','d','-','i','n',0 };
    memset(caps, 0, DEVCAPS_FIXED);
    DWORD used = DEVCAPS_FIXED, needed = DEVCAPS_FIXED;
    d[0] = total;
    putString(caps, &used, total, &needed, 3, provider);      /* ProviderInfo */
    putString(caps, &used, total, &needed, 8, lineName[device]); /* LineName */
    d[7] = device + 1;       /* PermanentLineID */
    d[10] = 3;               /* STRINGFORMAT_UNICODE */
    d[11] = 1;               /* AddressModes: ADDRESSID */
    d[12] = 1;               /* NumAddresses */
    d[13] = 1;               /* BearerModes: VOICE */
    d[15] = 0xE;             /* MediaModes */
    d[1] = needed; d[2] = used;
    return 0;
}

int lineOpenW(DWORD app, DWORD device, DWORD *line, DWORD version, DWORD ext, uintptr_t instance, DWORD privileges, DWORD media, void *params)
{
    (void)version; (void)ext; (void)media; (void)params;
    if (!line) return (int)LINEERR_INVALPOINTER;
    if (!(privileges & (PRIV_NONE | PRIV_MONITOR | PRIV_OWNER))) return (int)LINEERR_INVALPRIVSELECT;
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (!findApp(app)) rc = (int)LINEERR_INVALAPPHANDLE;
    else if (device >= lineCount) rc = (int)LINEERR_BADDEVICEID;
    else {
        rc = (int)LINEERR_NOMEM;
        for (int i = 0; i < MAXOPEN; i++) if (!opens[i].used) {
            opens[i] = (Open){ ++nextHandle, app, device, privileges, instance, 1 };
            *line = opens[i].handle; rc = 0; break;
        }
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

static int due(const Queued *q)
{
    struct timespec now; clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec > q->due.tv_sec || (now.tv_sec == q->due.tv_sec && now.tv_nsec >= q->due.tv_nsec);
}

int lineGetMessage(DWORD app, LINEMESSAGE *message, DWORD timeout)
{
    if (!message) return (int)LINEERR_INVALPOINTER;
    struct timespec end; clock_gettime(CLOCK_REALTIME, &end);
    end.tv_sec += timeout / 1000; end.tv_nsec += (long)(timeout % 1000) * 1000000L;
    if (end.tv_nsec >= 1000000000L) { end.tv_sec++; end.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&mu);
    for (;;) {
        App *a = findApp(app);
        if (!a) { pthread_mutex_unlock(&mu); return (int)LINEERR_INVALAPPHANDLE; }
        pollControl();
        if (a->count && due(&a->q[a->head])) {
            *message = a->q[a->head].m;
            a->head = (a->head + 1) % QUEUE; a->count--;
            pthread_mutex_unlock(&mu);
            return 0;
        }
        struct timespec now, step; clock_gettime(CLOCK_REALTIME, &now);
        if (now.tv_sec > end.tv_sec || (now.tv_sec == end.tv_sec && now.tv_nsec >= end.tv_nsec)) break;
        step = now; step.tv_nsec += 20000000L; /* look again every 20 ms (control file, due replies) */
        if (step.tv_nsec >= 1000000000L) { step.tv_sec++; step.tv_nsec -= 1000000000L; }
        if (step.tv_sec > end.tv_sec || (step.tv_sec == end.tv_sec && step.tv_nsec > end.tv_nsec)) step = end;
        pthread_cond_timedwait(&cv, &mu, &step);
    }
    pthread_mutex_unlock(&mu);
    return (int)LINEERR_OPERATIONFAILED;
}

int lineGetCallInfoW(DWORD call, void *info)
{
    if (!info) return (int)LINEERR_INVALPOINTER;
    DWORD *d = info, total = d[0];
    if (total < CALLINFO_FIXED) return (int)LINEERR_STRUCTURETOOSMALL;
    pthread_mutex_lock(&mu);
    Call *c = findCall(call);
    if (!c) { pthread_mutex_unlock(&mu); return (int)LINEERR_INVALCALLHANDLE; }
    memset(info, 0, CALLINFO_FIXED);
    DWORD used = CALLINFO_FIXED, needed = CALLINFO_FIXED;
    d[0] = total; d[3] = c->line; d[4] = c->device; d[6] = 1; /* BearerMode VOICE */ d[8] = 4; /* INTERACTIVEVOICE */
    d[10] = c->callId; d[13] = 0x1FFFF; /* CallStates */ d[20] = c->origin; d[21] = c->reason;
    d[23] = c->privilege == PRIV_OWNER ? 1 : 0; d[24] = c->privilege == PRIV_OWNER ? 0 : 1;
    d[27] = c->caller[0] ? 8 | (c->callerName[0] ? 4 : 0) : 1; /* ADDRESS|NAME, else BLOCKED */
    d[32] = c->called[0] ? 8 : 0x40; d[37] = c->connected[0] ? 8 : 0x40;
    d[42] = c->redirection[0] ? 8 : 0x40; d[47] = c->redirecting[0] ? 8 : 0x40;
    const WCHAR *s[10] = { c->caller, c->callerName, c->called, c->calledName, c->connected, c->connectedName,
                           c->redirection, c->redirectionName, c->redirecting, c->redirectingName };
    for (int i = 0; i < 10; i++) putString(info, &used, total, &needed, 28 + (i / 2) * 5 + (i % 2) * 2, s[i]);
    d[1] = needed; d[2] = used;
    pthread_mutex_unlock(&mu);
    return 0;
}

/* Checks an owner request on a call; returns 0 or a LINEERR. Called with mu held. */
static int ownerCall(DWORD call, Call **out)
{
    Call *c = findCall(call);
    if (!c) return (int)LINEERR_INVALCALLHANDLE;
    if (c->privilege != PRIV_OWNER) return (int)LINEERR_NOTOWNER;
    *out = c;
    return 0;
}
static int reply(Call *c, DWORD result)
{
    Open *o = findOpen(c->line);
    DWORD id = nextRequest++;
    if (nextRequest >= 0x7FFFFFFF) nextRequest = 1;
    if (o) post(o, 0, LINE_REPLY, id, result, 0, 100);
    return (int)id;
}

int lineAnswer(DWORD call, void *userInfo, DWORD size)
{
    (void)userInfo; (void)size;
    pthread_mutex_lock(&mu);
    Call *c = NULL; int rc = ownerCall(call, &c);
    if (!rc && c->state != OFFERING && c->state != ACCEPTED) rc = (int)LINEERR_INVALCALLSTATE;
    if (!rc) {
        rc = reply(c, 0);
        wcopy(c->connected, c->caller); wcopy(c->connectedName, c->callerName);
        setState(c, CONNECTED, 0, 100);
        Open *o = findOpen(c->line); if (o) post(o, c->handle, LINE_CALLINFO, INFO_CONNECTEDID, 0, 0, 100);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

int lineDrop(DWORD call, void *userInfo, DWORD size)
{
    (void)userInfo; (void)size;
    pthread_mutex_lock(&mu);
    Call *c = NULL; int rc = ownerCall(call, &c);
    if (!rc && c->state == IDLE) rc = (int)LINEERR_INVALCALLSTATE;
    if (!rc) { rc = reply(c, 0); setState(c, IDLE, 0, 100); }
    pthread_mutex_unlock(&mu);
    return rc;
}

int lineRedirectW(DWORD call, const WCHAR *destination, DWORD country)
{
    (void)country;
    if (!destination || !destination[0]) return (int)LINEERR_INVALADDRESS;
    pthread_mutex_lock(&mu);
    Call *c = NULL; int rc = ownerCall(call, &c);
    if (!rc && c->state != OFFERING) rc = (int)LINEERR_INVALCALLSTATE;
    if (!rc) { rc = reply(c, 0); wcopy(c->redirection, destination); c->reason = 0x40; /* REDIRECT */ setState(c, IDLE, 0, 100); }
    pthread_mutex_unlock(&mu);
    return rc;
}

int lineMakeCallW(DWORD line, DWORD *callHandle, const WCHAR *destination, DWORD country, void *params)
{
    (void)country; (void)params;
    if (!callHandle) return (int)LINEERR_INVALPOINTER;
    if (!destination || !destination[0]) return (int)LINEERR_INVALADDRESS;
    pthread_mutex_lock(&mu);
    Open *o = findOpen(line);
    Call *c = o ? newCall(o, PRIV_OWNER) : NULL;
    int rc = !o ? (int)LINEERR_INVALLINEHANDLE : !c ? (int)LINEERR_NOMEM : 0;
    if (!rc) {
        c->origin = 1; /* OUTBOUND */
        wcopy(c->caller, lineNumber[o->device]); wcopy(c->callerName, lineName[o->device]);
        wcopy(c->called, destination);
        *callHandle = c->handle; /* written before LINE_REPLY, as the caller reads it there */
        rc = reply(c, 0);
        setState(c, DIALING, 0, 100);
        setState(c, RINGBACK, 0, 100);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

int lineSetCallPrivilege(DWORD call, DWORD privilege)
{
    if (privilege != PRIV_MONITOR && privilege != PRIV_OWNER) return (int)LINEERR_INVALPRIVSELECT;
    pthread_mutex_lock(&mu);
    Call *c = findCall(call);
    if (c) c->privilege = privilege;
    pthread_mutex_unlock(&mu);
    return c ? 0 : (int)LINEERR_INVALCALLHANDLE;
}

int lineDeallocateCall(DWORD call)
{
    pthread_mutex_lock(&mu);
    Call *c = findCall(call);
    if (c) c->used = 0;
    pthread_mutex_unlock(&mu);
    return c ? 0 : (int)LINEERR_INVALCALLHANDLE;
}

int lineClose(DWORD line)
{
    pthread_mutex_lock(&mu);
    Open *o = findOpen(line);
    if (o) {
        o->used = 0;
        for (int i = 0; i < MAXCALLS; i++) if (calls[i].used && calls[i].line == line) calls[i].used = 0;
    }
    pthread_mutex_unlock(&mu);
    return o ? 0 : (int)LINEERR_INVALLINEHANDLE;
}

int lineShutdown(DWORD app)
{
    pthread_mutex_lock(&mu);
    App *a = findApp(app);
    if (a) {
        a->used = 0;
        for (int i = 0; i < MAXOPEN; i++) if (opens[i].used && opens[i].app == app) opens[i].used = 0;
        for (int i = 0; i < MAXCALLS; i++) if (calls[i].used && calls[i].app == app) calls[i].used = 0;
        pthread_cond_broadcast(&cv);
    }
    pthread_mutex_unlock(&mu);
    return a ? 0 : (int)LINEERR_INVALAPPHANDLE;
}
