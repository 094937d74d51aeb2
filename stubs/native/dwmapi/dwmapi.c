/* Stand-in for dwmapi.dll: DwmSetWindowAttribute keeps the attributes set per window. */
#include <stdint.h>
#include <string.h>
#include <pthread.h>

#define MAX_WINDOWS 64
#define MAX_ATTRIBUTE 40
#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)

static struct { intptr_t hwnd; int32_t values[MAX_ATTRIBUTE]; } windows[MAX_WINDOWS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int32_t DwmSetWindowAttribute(intptr_t hwnd, uint32_t attribute, const void* value, uint32_t size)
{
    if (hwnd == 0 || value == 0 || attribute >= MAX_ATTRIBUTE || size != sizeof(int32_t))
        return E_INVALIDARG;
    int32_t result = E_INVALIDARG;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_WINDOWS; i++)
    {
        if (windows[i].hwnd != hwnd && windows[i].hwnd != 0) continue;
        windows[i].hwnd = hwnd;
        memcpy(&windows[i].values[attribute], value, sizeof(int32_t));
        result = S_OK;
        break;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
