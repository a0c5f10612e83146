/* Stand-in for Windows' winmm.dll MIDI layer, built as libwinmm.so beside the Workbench's exe
 * so Mono finds it for [DllImport("winmm.dll")]. Only the functions the Workbench calls, with
 * Windows' 64-bit layouts (DWORD = 32 bits, pointers 64). Its devices are the files of the
 * port folder named by MIDI_PORTS_DIR (shared/NOTES.md), sorted by name, for both the In and
 * the Out list; opening an Out device connects to the TCP port the file names on 127.0.0.1. */
#include <dirent.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_INVALPARAM 11
#define MIDIERR_UNPREPARED 64
#define MHDR_DONE 1
#define MHDR_PREPARED 2
#define MAX_PORTS 64
#define MAX_OPEN 64

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint16_t wTechnology, wVoices, wNotes, wChannelMask;
    uint32_t dwSupport;
} MIDIOUTCAPSW;

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint32_t dwSupport;
} MIDIINCAPSW;

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    void *lpNext;
    uintptr_t reserved;
    uint32_t dwOffset;
    uintptr_t dwReserved[8];
} MIDIHDR;

static char names[MAX_PORTS][256];
static int sockets[MAX_OPEN];   /* open Out devices: handle = index + 1, socket + 1 (0 = free) */

static int by_name(const void *a, const void *b) { return strcmp((const char *)a, (const char *)b); }

/* Re-reads the port folder: the number of ports, their names sorted. */
static int scan(void)
{
    const char *dir = getenv("MIDI_PORTS_DIR");
    DIR *d = dir ? opendir(dir) : NULL;
    int n = 0;
    struct dirent *e;
    if (!d) return 0;
    while ((e = readdir(d)) != NULL && n < MAX_PORTS) {
        if (e->d_name[0] == '.') continue;
        snprintf(names[n++], sizeof names[0], "%s", e->d_name);
    }
    closedir(d);
    qsort(names, n, sizeof names[0], by_name);
    return n;
}

static void to_wide(const char *s, uint16_t *w, int size)
{
    int i = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && i < size - 1) {
        if (*p < 0x80) w[i++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { w[i++] = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { w[i++] = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
        else { w[i++] = '?'; p++; }
    }
    w[i] = 0;
}

uint32_t midiOutGetNumDevs(void) { return (uint32_t)scan(); }
uint32_t midiInGetNumDevs(void) { return (uint32_t)scan(); }

uint32_t midiOutGetDevCaps(uintptr_t id, MIDIOUTCAPSW *caps, uint32_t size)
{
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    if (id >= (uintptr_t)scan()) return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    to_wide(names[id], caps->szPname, 32);
    caps->wTechnology = 1;   /* MOD_MIDIPORT */
    caps->wChannelMask = 0xFFFF;
    return MMSYSERR_NOERROR;
}

uint32_t midiInGetDevCaps(uintptr_t id, MIDIINCAPSW *caps, uint32_t size)
{
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    if (id >= (uintptr_t)scan()) return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    to_wide(names[id], caps->szPname, 32);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutOpen(void **handle, uint32_t id, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    char path[1024];
    FILE *f;
    int port = 0, s, slot;
    struct sockaddr_in a;
    (void)callback; (void)instance; (void)flags;
    if (!handle) return MMSYSERR_INVALPARAM;
    *handle = NULL;
    if (id >= (uint32_t)scan()) return MMSYSERR_BADDEVICEID;
    for (slot = 0; slot < MAX_OPEN && sockets[slot]; slot++) { }
    if (slot == MAX_OPEN) return MMSYSERR_ERROR;
    snprintf(path, sizeof path, "%s/%s", getenv("MIDI_PORTS_DIR"), names[id]);
    f = fopen(path, "r");
    if (!f) return MMSYSERR_NODRIVER;
    if (fscanf(f, "%d", &port) != 1) port = 0;
    fclose(f);
    if (port <= 0 || port > 65535) return MMSYSERR_NODRIVER;
    s = socket(AF_INET, SOCK_STREAM, 0);
    if (s < 0) return MMSYSERR_ERROR;
    memset(&a, 0, sizeof a);
    a.sin_family = AF_INET;
    a.sin_port = htons((uint16_t)port);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (connect(s, (struct sockaddr *)&a, sizeof a) != 0) { close(s); return MMSYSERR_NODRIVER; }
    sockets[slot] = s + 1;
    *handle = (void *)(uintptr_t)(slot + 1);
    return MMSYSERR_NOERROR;
}

static int socket_of(void *handle)
{
    uintptr_t h = (uintptr_t)handle;
    return h >= 1 && h <= MAX_OPEN ? sockets[h - 1] - 1 : -1;
}

static uint32_t send_all(int s, const void *data, size_t n)
{
    const char *p = data;
    while (n > 0) {
        ssize_t w = send(s, p, n, MSG_NOSIGNAL);
        if (w <= 0) return MMSYSERR_ERROR;
        p += w;
        n -= (size_t)w;
    }
    return MMSYSERR_NOERROR;
}

uint32_t midiOutShortMsg(void *handle, uint32_t msg)
{
    int s = socket_of(handle);
    unsigned char b[3] = { msg & 0xFF, (msg >> 8) & 0x7F, (msg >> 16) & 0x7F };
    size_t n;
    if (s < 0) return MMSYSERR_INVALHANDLE;
    if (b[0] < 0x80) return MMSYSERR_INVALPARAM;
    if (b[0] < 0xF0) n = (b[0] & 0xE0) == 0xC0 ? 2 : 3;   /* Program Change and Channel Pressure have one data byte */
    else n = b[0] == 0xF2 ? 3 : (b[0] == 0xF1 || b[0] == 0xF3) ? 2 : 1;
    return send_all(s, b, n);
}

uint32_t midiOutClose(void *handle)
{
    int s = socket_of(handle);
    if (s < 0) return MMSYSERR_INVALHANDLE;
    close(s);
    sockets[(uintptr_t)handle - 1] = 0;
    return MMSYSERR_NOERROR;
}

uint32_t midiOutPrepareHeader(void *handle, MIDIHDR *h, uint32_t size)
{
    if (socket_of(handle) < 0) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h || !h->lpData) return MMSYSERR_INVALPARAM;
    h->dwFlags = (h->dwFlags | MHDR_PREPARED) & ~MHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t midiOutLongMsg(void *handle, MIDIHDR *h, uint32_t size)
{
    int s = socket_of(handle);
    uint32_t r;
    if (s < 0) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    r = send_all(s, h->lpData, h->dwBufferLength);
    h->dwFlags |= MHDR_DONE;   /* sent at once: the buffer is free again */
    return r;
}

uint32_t midiOutUnprepareHeader(void *handle, MIDIHDR *h, uint32_t size)
{
    if (socket_of(handle) < 0) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    h->dwFlags &= ~MHDR_PREPARED;
    return MMSYSERR_NOERROR;
}
