/*
 * Stand-in for the Windows setupapi.dll, kernel32.dll and winusb.dll calls that MicWinUsbControl
 * makes (SetupDi*, CreateFile, CloseHandle, WinUsb_*), with one simulated braroNo USB mic behind
 * the mic-control interface GUID. Built once per library name (winusb.dll.so, kernel32.dll.so,
 * setupapi.dll.so); the copies share nothing but the heap, so every handle carries a magic tag.
 *
 * The mic keeps its state in a small text file, read and written on every transfer, so that what
 * one run sets the next run reads: BRARONO_MIC_STUB_STATE names it (default
 * $TMPDIR/brarono-mic-stub.state); the upgrade image's bytes go to the same name plus ".img".
 * BRARONO_MIC_STUB_ABSENT=1 makes the device absent. The mic-control interface is bound to WinUSB
 * (listed by SetupDiGetClassDevs) only while the firmware is 26.5.3 or newer; older firmware is
 * reached through the vendor tools only (stubs/native/brarono-mic). A reboot after a complete
 * upgrade boots the image: one that starts with "braroNo mic firmware X.Y.Z" gives that version.
 *
 * Vendor requests (bRequest 0): wIndex 0x10 carries device commands in wValue (IN 0x84 version;
 * OUT 1 attach, 2 detach, 3 reboot, 14 factory revert, 9 prepare upgrade with its 4-byte LE size,
 * 8 one upgrade block); any other wIndex is a resource id: OUT with 12 bytes (offset, raw value,
 * 0 = float / 1 = int) sets a parameter, IN with wValue 0x80 | offset (| 0x40 for float) answers 8
 * bytes, value and exponent for float (value * 2^exponent), value and 0 for int.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define MAGIC_SET 0x4d494353u
#define MAGIC_FILE 0x4d494346u
#define MAGIC_USB 0x4d494355u
#define MAX_PARAMS 256

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID guid; uint32_t flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct __attribute__((packed)) { uint8_t type, request; uint16_t value, index, length; } SETUP_PACKET;

static const GUID MIC_GUID = { 0xF1D5AF6C, 0x89C9, 0x4BFD, { 0x85, 0xA6, 0xA4, 0xD1, 0xD5, 0x3E, 0xA6, 0xAD } };
static const char DEVICE_PATH[] =
    "\\\\?\\usb#vid_20b1&pid_0001&mi_03#7&1a2b3c4d&0&0003#{f1d5af6c-89c9-4bfd-85a6-a4d1d53ea6ad}";
static const uint8_t FACTORY_VERSION[3] = { 26, 5, 3 };

typedef struct { uint32_t magic; int present; } DEVICE_SET;
typedef struct { uint32_t magic; } MIC_FILE;
typedef struct { uint32_t magic; } MIC_USB;

typedef struct { uint8_t resid, offset, isFloat; uint32_t raw; } PARAM;
typedef struct
{
    unsigned version[3];
    int attached;
    unsigned reboots, reverts;
    uint32_t upgradeSize, upgradeReceived;
    int paramCount;
    PARAM params[MAX_PARAMS];
} MIC_STATE;

static int fail(int code) { errno = code; return 0; }

static int device_absent(void)
{
    const char *v = getenv("BRARONO_MIC_STUB_ABSENT");
    return v != NULL && *v != '\0' && strcmp(v, "0") != 0;
}

static void state_path(char *out, size_t size, const char *suffix)
{
    const char *p = getenv("BRARONO_MIC_STUB_STATE");
    if (p != NULL && *p != '\0')
    {
        snprintf(out, size, "%s%s", p, suffix);
        return;
    }
    const char *tmp = getenv("TMPDIR");
    snprintf(out, size, "%s/brarono-mic-stub.state%s", tmp != NULL && *tmp != '\0' ? tmp : "/tmp", suffix);
}

static void load_state(MIC_STATE *s)
{
    char path[4096], line[256];
    memset(s, 0, sizeof *s);
    for (int i = 0; i < 3; i++) s->version[i] = FACTORY_VERSION[i];
    state_path(path, sizeof path, "");
    FILE *f = fopen(path, "r");
    if (f == NULL) return;
    while (fgets(line, sizeof line, f) != NULL)
    {
        unsigned a, b, c, d;
        char kind;
        if (sscanf(line, "version %u.%u.%u", &a, &b, &c) == 3) { s->version[0] = a; s->version[1] = b; s->version[2] = c; }
        else if (sscanf(line, "attached %u", &a) == 1) s->attached = a != 0;
        else if (sscanf(line, "reboots %u", &a) == 1) s->reboots = a;
        else if (sscanf(line, "reverts %u", &a) == 1) s->reverts = a;
        else if (sscanf(line, "upgrade %u %u", &a, &b) == 2) { s->upgradeSize = a; s->upgradeReceived = b; }
        else if (sscanf(line, "param %x %x %c %x", &a, &b, &kind, &d) == 4 && s->paramCount < MAX_PARAMS)
            s->params[s->paramCount++] = (PARAM){ (uint8_t)a, (uint8_t)b, kind == 'f', d };
    }
    fclose(f);
}

static int save_state(const MIC_STATE *s)
{
    char path[4096], tmp[4200];
    state_path(path, sizeof path, "");
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (f == NULL) return 0;
    fprintf(f, "# braroNo USB mic stand-in state\nversion %u.%u.%u\nattached %d\nreboots %u\nreverts %u\nupgrade %u %u\n",
            s->version[0], s->version[1], s->version[2], s->attached, s->reboots, s->reverts,
            s->upgradeSize, s->upgradeReceived);
    for (int i = 0; i < s->paramCount; i++)
        fprintf(f, "param %02x %02x %c %08x\n", s->params[i].resid, s->params[i].offset,
                s->params[i].isFloat ? 'f' : 'i', s->params[i].raw);
    return fclose(f) == 0 && rename(tmp, path) == 0;
}

static PARAM *find_param(MIC_STATE *s, uint8_t resid, uint8_t offset)
{
    for (int i = 0; i < s->paramCount; i++)
        if (s->params[i].resid == resid && s->params[i].offset == offset) return &s->params[i];
    return NULL;
}

static uint32_t get_u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void put_u32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i)); }

/* A float's IEEE 754 bits as value * 2^exponent with the value as small as it gets. */
static void float_to_mantissa(uint32_t bits, int32_t *mantissa, int32_t *exponent)
{
    int32_t field = (bits >> 23) & 0xff, m = bits & 0x7fffff, e;
    if (field == 0) e = -149;
    else { m |= 0x800000; e = field - 150; }
    while (m != 0 && (m & 1) == 0) { m >>= 1; e++; }
    *mantissa = (bits & 0x80000000u) ? -m : m;
    *exponent = m == 0 ? 0 : e;
}

static int32_t float_to_int(uint32_t bits)
{
    float f;
    memcpy(&f, &bits, 4);
    return f >= 2147483647.0f ? INT32_MAX : f <= -2147483648.0f ? INT32_MIN : (int32_t)f;
}

/* Device commands on wIndex 0x10. */
static int command(MIC_STATE *s, const SETUP_PACKET *p, uint8_t *buf, uint32_t *moved)
{
    if (p->type == 0xC0 && p->value == 0x84 && p->length >= 3)
    {
        for (int i = 0; i < 3; i++) buf[i] = (uint8_t)s->version[i];
        *moved = 3;
        return 1;
    }
    if (p->type != 0x40 || p->length < 1) return 0;
    char img[4200];
    state_path(img, sizeof img, ".img");
    switch (p->value)
    {
    case 1: s->attached = 1; break;
    case 2: s->attached = 0; break;
    case 3:
    {
        s->attached = 0;
        s->reboots++;
        unsigned v[3];
        FILE *f = s->upgradeSize > 0 && s->upgradeReceived == s->upgradeSize ? fopen(img, "rb") : NULL;
        if (f != NULL && fscanf(f, "braroNo mic firmware %u.%u.%u", &v[0], &v[1], &v[2]) == 3)
            for (int i = 0; i < 3; i++) s->version[i] = v[i];
        if (f != NULL) fclose(f);
        break;
    }
    case 14:
        if (!s->attached) return 0;
        for (int i = 0; i < 3; i++) s->version[i] = FACTORY_VERSION[i];
        s->paramCount = 0;
        s->reverts++;
        break;
    case 9:
    {
        if (!s->attached || p->length != 4) return 0;
        FILE *f = fopen(img, "wb");
        if (f == NULL) return 0;
        fclose(f);
        s->upgradeSize = get_u32(buf);
        s->upgradeReceived = 0;
        break;
    }
    case 8:
    {
        if (!s->attached || s->upgradeReceived + p->length > s->upgradeSize) return 0;
        FILE *f = fopen(img, "ab");
        if (f == NULL) return 0;
        size_t n = fwrite(buf, 1, p->length, f);
        if (fclose(f) != 0 || n != p->length) return 0;
        s->upgradeReceived += p->length;
        break;
    }
    default: return 0;
    }
    *moved = p->length;
    return 1;
}

/* Parameter set and get on any other wIndex (the resource id). */
static int parameter(MIC_STATE *s, const SETUP_PACKET *p, uint8_t *buf, uint32_t *moved)
{
    uint8_t resid = (uint8_t)p->index;
    if (p->type == 0x40 && p->value == 0 && p->length == 12)
    {
        uint32_t offset = get_u32(buf), encoding = get_u32(buf + 4 + 4);
        if (offset > 0x3f || encoding > 1) return 0;
        PARAM *e = find_param(s, resid, (uint8_t)offset);
        if (e == NULL)
        {
            if (s->paramCount == MAX_PARAMS) return 0;
            e = &s->params[s->paramCount++];
        }
        *e = (PARAM){ resid, (uint8_t)offset, encoding == 0, get_u32(buf + 4) };
        *moved = 12;
        return 1;
    }
    if (p->type == 0xC0 && (p->value & 0xff80) == 0x80 && p->length == 8)
    {
        PARAM *e = find_param(s, resid, p->value & 0x3f);
        int32_t value = 0, exponent = 0;
        if (e != NULL && (p->value & 0x40))
        {
            if (e->isFloat) float_to_mantissa(e->raw, &value, &exponent);
            else value = (int32_t)e->raw;
        }
        else if (e != NULL)
            value = e->isFloat ? float_to_int(e->raw) : (int32_t)e->raw;
        put_u32(buf, (uint32_t)value);
        put_u32(buf + 4, (uint32_t)exponent);
        *moved = 8;
        return 1;
    }
    return 0;
}

/* ---- setupapi.dll ---- */

EXPORT void *SetupDiGetClassDevs(const GUID *classGuid, void *enumerator, void *hwndParent, uint32_t flags)
{
    (void)enumerator; (void)hwndParent;
    DEVICE_SET *set = calloc(1, sizeof *set);
    if (set == NULL) { errno = ERROR_GEN_FAILURE; return INVALID_HANDLE; }
    set->magic = MAGIC_SET;
    MIC_STATE *s = malloc(sizeof *s);
    if (s == NULL) { free(set); errno = ERROR_GEN_FAILURE; return INVALID_HANDLE; }
    load_state(s);
    unsigned version = s->version[0] << 16 | s->version[1] << 8 | s->version[2];
    free(s);
    set->present = (flags & 0x10) && classGuid != NULL && memcmp(classGuid, &MIC_GUID, sizeof MIC_GUID) == 0 && !device_absent()
                   && version >= (26u << 16 | 5u << 8 | 3u);
    return set;
}

EXPORT int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *devInfoData, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)devInfoData;
    if (set == NULL || set->magic != MAGIC_SET) return fail(ERROR_INVALID_HANDLE);
    if (data == NULL || data->cbSize != sizeof *data) return fail(ERROR_INVALID_PARAMETER);
    if (!set->present || index > 0 || memcmp(guid, &MIC_GUID, sizeof MIC_GUID) != 0) return fail(ERROR_NO_MORE_ITEMS);
    data->guid = MIC_GUID;
    data->flags = 1; /* SPINT_ACTIVE */
    data->reserved = 1;
    return 1;
}

EXPORT int SetupDiGetDeviceInterfaceDetail(DEVICE_SET *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t detailSize, uint32_t *requiredSize, void *devInfoData)
{
    (void)devInfoData;
    uint32_t needed = 4 + 2 * (uint32_t)sizeof DEVICE_PATH;
    if (set == NULL || set->magic != MAGIC_SET) return fail(ERROR_INVALID_HANDLE);
    if (data == NULL || data->reserved != 1) return fail(ERROR_INVALID_PARAMETER);
    if (requiredSize != NULL) *requiredSize = needed;
    if (detail == NULL || detailSize < needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (get_u32(detail) != 8) return fail(ERROR_INVALID_PARAMETER); /* cbSize on x64 */
    for (size_t i = 0; i < sizeof DEVICE_PATH; i++)
    {
        detail[4 + 2 * i] = (uint8_t)DEVICE_PATH[i];
        detail[5 + 2 * i] = 0;
    }
    return 1;
}

EXPORT int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    if (set == NULL || set->magic != MAGIC_SET) return fail(ERROR_INVALID_HANDLE);
    set->magic = 0;
    free(set);
    return 1;
}

/* ---- kernel32.dll ---- */

EXPORT void *CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *tmpl)
{
    (void)access; (void)share; (void)security; (void)flags; (void)tmpl;
    size_t i = 0;
    for (; name != NULL && name[i] != 0 && DEVICE_PATH[i] != 0; i++)
    {
        uint16_t a = name[i], b = (uint8_t)DEVICE_PATH[i];
        if (a >= 'A' && a <= 'Z') a += 32;
        if (a != b) break;
    }
    if (name == NULL || name[i] != 0 || DEVICE_PATH[i] != 0 || disposition != 3 || device_absent())
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE;
    }
    MIC_FILE *f = calloc(1, sizeof *f);
    if (f == NULL) { errno = ERROR_GEN_FAILURE; return INVALID_HANDLE; }
    f->magic = MAGIC_FILE;
    return f;
}

EXPORT int CloseHandle(MIC_FILE *f)
{
    if (f == NULL || f == INVALID_HANDLE || f->magic != MAGIC_FILE) return fail(ERROR_INVALID_HANDLE);
    f->magic = 0;
    free(f);
    return 1;
}

/* ---- winusb.dll ---- */

EXPORT int WinUsb_Initialize(MIC_FILE *f, MIC_USB **out)
{
    if (out != NULL) *out = NULL;
    if (f == NULL || f == INVALID_HANDLE || f->magic != MAGIC_FILE) return fail(ERROR_INVALID_HANDLE);
    MIC_USB *u = calloc(1, sizeof *u);
    if (u == NULL || out == NULL) { free(u); return fail(ERROR_GEN_FAILURE); }
    u->magic = MAGIC_USB;
    *out = u;
    return 1;
}

EXPORT int WinUsb_Free(MIC_USB *u)
{
    if (u == NULL || u->magic != MAGIC_USB) return fail(ERROR_INVALID_HANDLE);
    u->magic = 0;
    free(u);
    return 1;
}

EXPORT int WinUsb_SetPipePolicy(MIC_USB *u, uint8_t pipe, uint32_t policy, uint32_t length, const uint32_t *value)
{
    if (u == NULL || u->magic != MAGIC_USB) return fail(ERROR_INVALID_HANDLE);
    if (pipe != 0 || policy != 3 || length != 4 || value == NULL) return fail(ERROR_INVALID_PARAMETER);
    return 1;
}

EXPORT int WinUsb_ControlTransfer(MIC_USB *u, SETUP_PACKET packet, uint8_t *buffer, uint32_t bufferLength, uint32_t *transferred, void *overlapped)
{
    (void)overlapped;
    if (transferred != NULL) *transferred = 0;
    if (u == NULL || u->magic != MAGIC_USB) return fail(ERROR_INVALID_HANDLE);
    if (packet.request != 0 || bufferLength < packet.length || (packet.length > 0 && buffer == NULL)) return fail(ERROR_INVALID_PARAMETER);
    MIC_STATE *s = malloc(sizeof *s);
    if (s == NULL) return fail(ERROR_GEN_FAILURE);
    load_state(s);
    uint32_t moved = 0;
    int ok = packet.index == 0x10 ? command(s, &packet, buffer, &moved) : parameter(s, &packet, buffer, &moved);
    if (ok && packet.type == 0x40) ok = save_state(s);
    free(s);
    if (!ok) return fail(ERROR_GEN_FAILURE); /* the device stalls the request */
    if (transferred != NULL) *transferred = moved;
    return 1;
}
