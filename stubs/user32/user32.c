/* Stand-in for the five user32 functions NativeMethods imports, built by the build as
 * libuser32.so next to VeldaTor.exe so that Mono finds it. There is no Windows message system
 * here: messages are registered per process (a name always gets the same number), a posted
 * message is not delivered to other processes, and window state calls do nothing. */
#include <string.h>

#define FIRST_REGISTERED 0xC000
#define MAX_REGISTERED 256

static char names[MAX_REGISTERED][128];
static int count;

int RegisterWindowMessage(const char *message)
{
    int i;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], message) == 0)
            return FIRST_REGISTERED + i;
    if (count == MAX_REGISTERED)
        return 0;
    strncpy(names[count], message, sizeof(names[count]) - 1);
    return FIRST_REGISTERED + count++;
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    return 0;
}

int SetForegroundWindow(void *handle)
{
    return 0;
}

int ShowWindow(void *handle, int cmdShow)
{
    return 0;
}

int IsIconic(void *handle)
{
    return 0;
}
