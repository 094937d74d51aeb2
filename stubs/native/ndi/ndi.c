/*
 * Stand-in for the NDI runtime (libndi.so.6; Processing.NDI.Lib.x64.dll on Windows) with the entry
 * points NdiNative binds: NDIlib_initialize, NDIlib_send_create, NDIlib_send_send_video_v2,
 * NDIlib_send_send_audio_v3, NDIlib_send_destroy. A simulated receiver on the network: every call
 * appends one line to a text file, BRARONO_NDI_STUB_LOG (default $TMPDIR/brarono-ndi-stub.log):
 *   initialize
 *   create <name> groups=<groups or ->
 *   video <name> <xres>x<yres> <FourCC> stride=<bytes> rate=<n>/<d> timecode=<100 ns units> sum=<byte sum>
 *   audio <name> rate=<Hz> channels=<n> samples=<n> <FourCC> timecode=<100 ns units> sum=<byte sum>
 *   destroy <name>
 */
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAGIC_SENDER 0x4e444953u

typedef struct { const char *name, *groups; uint8_t clockVideo, clockAudio; } SEND_CREATE;
typedef struct
{
    int xres, yres;
    uint32_t fourcc;
    int frameRateN, frameRateD;
    float aspect;
    int frameFormat;
    int64_t timecode;
    const uint8_t *data;
    int lineStride;
    const char *metadata;
    int64_t timestamp;
} VIDEO_FRAME_V2;
typedef struct
{
    int sampleRate, channels, samples;
    int64_t timecode;
    uint32_t fourcc;
    const uint8_t *data;
    int channelStride;
    const char *metadata;
    int64_t timestamp;
} AUDIO_FRAME_V3;
typedef struct { uint32_t magic; char name[256]; } SENDER;

/* One line per call, written at once so that lines of concurrent senders never interleave. */
static void record(const char *format, ...) __attribute__((format(printf, 1, 2)));
static void record(const char *format, ...)
{
    char path[4096], line[1024];
    const char *p = getenv("BRARONO_NDI_STUB_LOG"), *tmp = getenv("TMPDIR");
    if (p != NULL && *p != '\0') snprintf(path, sizeof path, "%s", p);
    else snprintf(path, sizeof path, "%s/brarono-ndi-stub.log", tmp != NULL && *tmp != '\0' ? tmp : "/tmp");
    va_list args;
    va_start(args, format);
    int n = vsnprintf(line, sizeof line - 1, format, args);
    va_end(args);
    if (n < 0) return;
    if (n > (int)sizeof line - 2) n = sizeof line - 2;
    line[n++] = '\n';
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd < 0) return;
    if (write(fd, line, (size_t)n) != n) { /* a lost line is all that can go wrong */ }
    close(fd);
}

static void fourcc_text(uint32_t fourcc, char out[5])
{
    for (int i = 0; i < 4; i++) out[i] = (char)(fourcc >> (8 * i));
    out[4] = '\0';
}

static uint64_t byte_sum(const uint8_t *data, long length)
{
    uint64_t sum = 0;
    for (long i = 0; data != NULL && i < length; i++) sum += data[i];
    return sum;
}

static SENDER *sender_of(void *instance)
{
    SENDER *s = instance;
    return s != NULL && s->magic == MAGIC_SENDER ? s : NULL;
}

EXPORT uint8_t NDIlib_initialize(void)
{
    record("initialize");
    return 1;
}

EXPORT void *NDIlib_send_create(const SEND_CREATE *create)
{
    if (create == NULL || create->name == NULL || *create->name == '\0') return NULL;
    SENDER *s = calloc(1, sizeof *s);
    if (s == NULL) return NULL;
    s->magic = MAGIC_SENDER;
    snprintf(s->name, sizeof s->name, "%s", create->name);
    record("create %s groups=%s", s->name, create->groups != NULL ? create->groups : "-");
    return s;
}

EXPORT void NDIlib_send_send_video_v2(void *instance, const VIDEO_FRAME_V2 *f)
{
    SENDER *s = sender_of(instance);
    if (s == NULL || f == NULL) return;
    char fourcc[5];
    fourcc_text(f->fourcc, fourcc);
    record("video %s %dx%d %s stride=%d rate=%d/%d timecode=%lld sum=%llu", s->name, f->xres, f->yres, fourcc,
           f->lineStride, f->frameRateN, f->frameRateD, (long long)f->timecode,
           (unsigned long long)byte_sum(f->data, (long)f->lineStride * f->yres));
}

EXPORT void NDIlib_send_send_audio_v3(void *instance, const AUDIO_FRAME_V3 *f)
{
    SENDER *s = sender_of(instance);
    if (s == NULL || f == NULL) return;
    char fourcc[5];
    fourcc_text(f->fourcc, fourcc);
    record("audio %s rate=%d channels=%d samples=%d %s timecode=%lld sum=%llu", s->name, f->sampleRate, f->channels,
           f->samples, fourcc, (long long)f->timecode,
           (unsigned long long)byte_sum(f->data, (long)f->channelStride * f->channels));
}

EXPORT void NDIlib_send_destroy(void *instance)
{
    SENDER *s = sender_of(instance);
    if (s == NULL) return;
    record("destroy %s", s->name);
    s->magic = 0;
    free(s);
}
