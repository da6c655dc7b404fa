/* Stand-in for the C runtime DLL (msvcr90.dll), which cannot run here. Built to libmsvcr90.so and
   linked against libc, so that memset, strlen and strchr resolve through it. */
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <unistd.h>

static uintptr_t cookie;

static uintptr_t get_cookie(void)
{
    if (cookie == 0)
        cookie = ((uintptr_t)getpid() << 16 ^ (uintptr_t)time(NULL)) | 1;
    return cookie;
}

void *_encode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ get_cookie());
}

void *_decode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ get_cookie());
}

void _cexit(void)
{
    fflush(NULL);
}
