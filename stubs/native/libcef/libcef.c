/* Stand-in for libcef's patched serial-chooser exports (the Web Serial port chooser). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <pthread.h>

typedef struct { uint16_t* str; size_t length; void (*dtor)(uint16_t*); } cef_string_t;
typedef void (*chooser_handler_t)(uint64_t id, const cef_string_t* app_id, const cef_string_t* filters_json);

#define MAX_REQUESTS 64
#define MAX_PORT 128

/* A request stays here from raising until completion: state 0 free, 1 pending, 2 chose a port, 3 cancelled. */
static struct { uint64_t id; int state; uint16_t port[MAX_PORT]; size_t port_len; } requests[MAX_REQUESTS];
static chooser_handler_t handler;
static uint64_t next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void cef_serial_chooser_set_request_handler(chooser_handler_t h)
{
    pthread_mutex_lock(&lock);
    handler = h;
    pthread_mutex_unlock(&lock);
}

void cef_serial_chooser_complete(uint64_t id, const cef_string_t* port_name)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_REQUESTS; i++)
    {
        if (requests[i].state != 1 || requests[i].id != id) continue;
        if (port_name && port_name->str && port_name->length > 0)
        {
            size_t n = port_name->length < MAX_PORT ? port_name->length : MAX_PORT;
            memcpy(requests[i].port, port_name->str, n * sizeof(uint16_t));
            requests[i].port_len = n;
            requests[i].state = 2;
        }
        else
        {
            requests[i].state = 3;
        }
        fprintf(stderr, "[libcef] serial chooser %llu %s\n", (unsigned long long)id,
                requests[i].state == 2 ? "port chosen" : "cancelled");
        break;
    }
    pthread_mutex_unlock(&lock);
}

/* What a page's navigator.serial.requestPort() makes the real chooser do: raise a request to the
 * handler. Returns the request id, or 0 when no handler is set or too many requests are open. */
uint64_t cef_serial_chooser_request(const uint16_t* app_id, size_t app_id_len,
                                    const uint16_t* filters_json, size_t filters_len)
{
    pthread_mutex_lock(&lock);
    chooser_handler_t h = handler;
    uint64_t id = 0;
    /* Slots go round, so a finished request's outcome stays readable for the next 63 requests. */
    int slot = (int)(next_id % MAX_REQUESTS);
    if (h && requests[slot].state != 1)
    {
        id = next_id++;
        requests[slot].id = id;
        requests[slot].state = 1;
        requests[slot].port_len = 0;
    }
    pthread_mutex_unlock(&lock);
    if (id == 0) return 0;
    cef_string_t app = { (uint16_t*)app_id, app_id_len, 0 };
    cef_string_t filters = { (uint16_t*)filters_json, filters_len, 0 };
    h(id, &app, &filters);
    return id;
}

/* The outcome of a request: -1 pending or unknown, -2 cancelled, else the chosen port's length
 * (its name copied into buf, up to cap characters). */
int cef_serial_chooser_result(uint64_t id, uint16_t* buf, int cap)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_REQUESTS; i++)
    {
        if (requests[i].id != id || requests[i].state < 2) continue;
        if (requests[i].state == 3) { result = -2; break; }
        result = (int)requests[i].port_len;
        memcpy(buf, requests[i].port, (size_t)(result < cap ? result : cap) * sizeof(uint16_t));
        break;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
