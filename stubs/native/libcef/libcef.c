/* Stand-in for libcef's patched serial-chooser exports (the Web Serial port chooser). A page's port
 * request is raised from outside the program: once a handler is set, a file at
 * $BRARONO_SERIAL_CHOOSER_REQUEST (default $TMPDIR/brarono-serial-chooser-request) holding one line,
 * "<app id> <filters JSON>", raises a request and is removed; the outcome is printed to stderr. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pthread.h>

typedef struct { uint16_t* str; size_t length; void (*dtor)(uint16_t*); } cef_string_t;
typedef void (*chooser_handler_t)(uint64_t id, const cef_string_t* app_id, const cef_string_t* filters_json);

#define MAX_REQUESTS 64
#define MAX_PORT 128

/* A request stays here from raising until completion: state 0 free or done, 1 pending. */
static struct { uint64_t id; int state; } requests[MAX_REQUESTS];
static chooser_handler_t handler;
static uint64_t next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char request_path[4096];

static uint64_t chooser_request(const uint16_t* app_id, size_t app_id_len,
                                const uint16_t* filters_json, size_t filters_len);

static size_t utf16_of(const char* s, uint16_t* out)
{
    size_t n = 0;
    for (const unsigned char* p = (const unsigned char*)s; *p; )
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (uint16_t)(0xD800 | c >> 10); c = 0xDC00 | (c & 0x3FF); }
        out[n++] = (uint16_t)c;
    }
    return n;
}

/* Polls the request file; a request is whole once its line ends. */
static void* watch_requests(void* unused)
{
    static char line[4096];
    static uint16_t app[4096], filters[4096];
    (void)unused;
    for (;;)
    {
        usleep(200 * 1000);
        FILE* f = fopen(request_path, "rb");
        if (!f) continue;
        size_t n = fread(line, 1, sizeof line - 1, f);
        fclose(f);
        if (n == 0 || line[n - 1] != '\n') continue;
        unlink(request_path);
        line[n - 1] = 0;
        char* json = strchr(line, ' ');
        if (json) *json++ = 0; else json = line + n - 1;
        uint64_t id = chooser_request(app, utf16_of(line, app), filters, utf16_of(json, filters));
        fprintf(stderr, "[libcef] serial chooser %llu requested for app '%s'\n", (unsigned long long)id, line);
    }
    return NULL;
}

void cef_serial_chooser_set_request_handler(chooser_handler_t h)
{
    pthread_mutex_lock(&lock);
    handler = h;
    int start = request_path[0] == 0;
    if (start)
    {
        const char* path = getenv("BRARONO_SERIAL_CHOOSER_REQUEST");
        const char* tmp = getenv("TMPDIR");
        if (path && *path) snprintf(request_path, sizeof request_path, "%s", path);
        else snprintf(request_path, sizeof request_path, "%s/brarono-serial-chooser-request", tmp && *tmp ? tmp : "/tmp");
    }
    pthread_mutex_unlock(&lock);
    pthread_t thread;
    if (start && pthread_create(&thread, NULL, watch_requests, NULL) == 0) pthread_detach(thread);
}

void cef_serial_chooser_complete(uint64_t id, const cef_string_t* port_name)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_REQUESTS; i++)
    {
        if (requests[i].state != 1 || requests[i].id != id) continue;
        requests[i].state = 0;
        char name[MAX_PORT + 1];
        size_t n = port_name && port_name->str ? (port_name->length < MAX_PORT ? port_name->length : MAX_PORT) : 0;
        for (size_t k = 0; k < n; k++) name[k] = port_name->str[k] < 128 ? (char)port_name->str[k] : '?';
        name[n] = 0;
        fprintf(stderr, "[libcef] serial chooser %llu %s%s\n", (unsigned long long)id,
                n > 0 ? "chose port " : "cancelled", name);
        break;
    }
    pthread_mutex_unlock(&lock);
}

/* What a page's navigator.serial.requestPort() makes the real chooser do: raise a request to the
 * handler. Returns the request id, or 0 when no handler is set or too many requests are open. */
static uint64_t chooser_request(const uint16_t* app_id, size_t app_id_len,
                                const uint16_t* filters_json, size_t filters_len)
{
    pthread_mutex_lock(&lock);
    chooser_handler_t h = handler;
    uint64_t id = 0;
    int slot = (int)(next_id % MAX_REQUESTS);
    if (h && requests[slot].state != 1)
    {
        id = next_id++;
        requests[slot].id = id;
        requests[slot].state = 1;
    }
    pthread_mutex_unlock(&lock);
    if (id == 0) return 0;
    cef_string_t app = { (uint16_t*)app_id, app_id_len, 0 };
    cef_string_t filters = { (uint16_t*)filters_json, filters_len, 0 };
    h(id, &app, &filters);
    return id;
}
