/*
 * Stand-in for the native AirPlay receiver library (libairplay): APStartMediaServer starts a
 * receiver that reports itself ready (InitDone) and then plays a simulated sender. A run hands it a
 * sender by writing one line, "<path of an H.264 Annex B stream> [<sender name>]", to the file
 * $BRARONO_AIRPLAY_SENDER (default $TMPDIR/brarono-airplay-sender); the receiver takes the file
 * away and mirrors that stream as a sender's session does: session info, mirroring play with the
 * stream's parameter sets, one process call per access unit (paced at 30 a second), then stop.
 * APCloseRemote ends the session of that sender early; APStopMediaServer ends the receiver.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*unused_cb)(void *cls);
typedef struct {
    void *cls;
    unused_cb playback[11];
    unused_cb audio[7];
    void (*mirroring_play)(void *cls, int width, int height, const void *buffer, int buflen, int payloadtype, double timestamp, const char *remote);
    void (*mirroring_process)(void *cls, const void *buffer, int buflen, int payloadtype, int orientation, double timestamp, const char *remote);
    void (*mirroring_stop)(void *cls, const char *remote);
    void (*set_session_info)(void *cls, const char *session_id, const char *device_id, const char *model, const char *device_name, const char *remote);
    void (*init_done)(void *cls, const char *pk);
} airplay_callbacks_t;

typedef struct {
    unsigned int width, height;
    const char *hwaddr;
    const char *password;
    int port_airplay;
    int port_raop;
    airplay_callbacks_t cb;
} options_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t server;
static volatile int running, closing;
static options_t options;
static char remote[64];
static int sessions;

static void request_path(char *path, size_t size)
{
    const char *env = getenv("BRARONO_AIRPLAY_SENDER"), *tmp = getenv("TMPDIR");
    if (env && *env)
        snprintf(path, size, "%s", env);
    else
        snprintf(path, size, "%s/brarono-airplay-sender", tmp && *tmp ? tmp : "/tmp");
}

/* The next NAL unit at or after *pos: its start (after the start code) and end. */
static int next_nal(const unsigned char *s, long n, long *pos, long *start, long *end)
{
    long i = *pos;
    while (i + 3 <= n && !(s[i] == 0 && s[i + 1] == 0 && s[i + 2] == 1))
        i++;
    if (i + 3 > n)
        return 0;
    *start = i + 3;
    i = *start;
    while (i + 3 <= n && !(s[i] == 0 && s[i + 1] == 0 && (s[i + 2] == 1 || (s[i + 2] == 0 && i + 3 < n && s[i + 3] == 1))))
        i++;
    *end = i + 3 <= n ? i : n;
    *pos = *end;
    return 1;
}

static void mirror(const char *file, const char *name)
{
    FILE *f = fopen(file, "rb");
    if (!f)
        return;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *s = malloc(n > 0 ? n : 1), *config = malloc(n > 0 ? n : 1), *unit = malloc(n > 0 ? n : 1);
    n = (long)fread(s, 1, n, f);
    fclose(f);

    /* Parameter sets (SPS 7, PPS 8) make the configuration; an access unit runs up to and
       including its picture's slice (1 or 5). */
    long pos = 0, start, end, config_len = 0;
    while (next_nal(s, n, &pos, &start, &end))
        if ((s[start] & 0x1f) == 7 || (s[start] & 0x1f) == 8) {
            memcpy(config + config_len, "\0\0\0\1", 4);
            memcpy(config + config_len + 4, s + start, end - start);
            config_len += 4 + end - start;
        }

    pthread_mutex_lock(&lock);
    snprintf(remote, sizeof remote, "simulated-sender-%d", ++sessions);
    char session[16];
    snprintf(session, sizeof session, "%d", sessions);
    closing = 0;
    pthread_mutex_unlock(&lock);

    options.cb.set_session_info(options.cb.cls, session, "5A:1C:00:00:00:01", "SimulatedSender1,1", name, remote);
    options.cb.mirroring_play(options.cb.cls, options.width, options.height, config, (int)config_len, 1, 0, remote);
    long unit_len = 0;
    int frames = 0;
    pos = 0;
    while (running && !closing && next_nal(s, n, &pos, &start, &end)) {
        int type = s[start] & 0x1f;
        if (type == 7 || type == 8)
            continue;
        memcpy(unit + unit_len, "\0\0\0\1", 4);
        memcpy(unit + unit_len + 4, s + start, end - start);
        unit_len += 4 + end - start;
        if (type == 1 || type == 5) {
            options.cb.mirroring_process(options.cb.cls, unit, (int)unit_len, 0, 0, frames++ / 30.0, remote);
            unit_len = 0;
            usleep(33000);
        }
    }
    options.cb.mirroring_stop(options.cb.cls, remote);
    free(s);
    free(config);
    free(unit);
}

static void *serve(void *arg)
{
    (void)arg;
    unsigned char key[32];
    char pk[65];
    FILE *random = fopen("/dev/urandom", "rb");
    if (!random || fread(key, 1, sizeof key, random) != sizeof key)
        memset(key, 0x5a, sizeof key);
    if (random)
        fclose(random);
    for (int i = 0; i < 32; i++)
        sprintf(pk + i * 2, "%02x", key[i]);
    options.cb.init_done(options.cb.cls, pk);

    char path[4096], line[4096 + 256];
    request_path(path, sizeof path);
    while (running) {
        FILE *f = fopen(path, "r");
        if (!f) {
            usleep(100000);
            continue;
        }
        char *got = fgets(line, sizeof line, f);
        fclose(f);
        unlink(path);
        if (!got)
            continue;
        line[strcspn(line, "\r\n")] = 0;
        char *name = strchr(line, ' ');
        if (name)
            *name++ = 0;
        mirror(line, name && *name ? name : "Simulated sender");
    }
    return NULL;
}

int APStartMediaServer(options_t opts)
{
    pthread_mutex_lock(&lock);
    if (running) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    options = opts;
    /* The strings are the caller's only for the call. */
    options.hwaddr = NULL;
    options.password = NULL;
    running = 1;
    pthread_create(&server, NULL, serve, NULL);
    pthread_mutex_unlock(&lock);
    return 0;
}

int APStopMediaServer(void)
{
    pthread_mutex_lock(&lock);
    int was = running;
    running = 0;
    pthread_mutex_unlock(&lock);
    if (was)
        pthread_join(server, NULL);
    return 0;
}

int APCloseRemote(const char *which)
{
    pthread_mutex_lock(&lock);
    if (which && strcmp(which, remote) == 0)
        closing = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}
