/* Stand-in for nsrmedia.dll (desktop capture, H.264 encoder, audio loopback: src/Native.cs),
 * used only under Mono where Windows is absent; the exe carries it as the payload
 * lib.nsrmedia.dll and stubs/win32/dllmap.config points the imports here. Only the functions
 * Native.cs imports, each with the plain answer that lets its caller go on: the monitor is the X
 * screen (none without a display), the input desktop is "Default", and there is no capture
 * device, no encoder and no audio, so a session falls back to its JPEG picture. */
#include <dlfcn.h>
#include <limits.h>
#include <stddef.h>
#include <stdint.h>

/* x, y, width, height, primary for each monitor: the X screen, read through libX11 if it can be
 * had. */
int nsr_monitors(int *o, int max)
{
    void *x = dlopen("libX11.so.6", RTLD_LAZY);
    void *(*open)(const char *) = x ? (void *(*)(const char *))dlsym(x, "XOpenDisplay") : NULL;
    int (*width)(void *, int) = x ? (int (*)(void *, int))dlsym(x, "XDisplayWidth") : NULL;
    int (*height)(void *, int) = x ? (int (*)(void *, int))dlsym(x, "XDisplayHeight") : NULL;
    int (*screen)(void *) = x ? (int (*)(void *))dlsym(x, "XDefaultScreen") : NULL;
    int (*close)(void *) = x ? (int (*)(void *))dlsym(x, "XCloseDisplay") : NULL;
    void *d = open && width && height && screen && close ? open(NULL) : NULL;
    int n = 0;
    if (d && max > 0)
    {
        int s = screen(d);
        o[0] = 0; o[1] = 0; o[2] = width(d, s); o[3] = height(d, s); o[4] = 1;
        n = 1;
    }
    if (d) close(d);
    return n;
}

int nsr_attach_input_desktop(void) { return 0; }

int nsr_input_desktop_name(uint16_t *o, int cap)
{
    static const char name[] = "Default";
    int i = 0;
    for (; name[i] && i < cap - 1; i++) o[i] = (uint16_t)name[i];
    if (cap > 0) o[i] = 0;
    return i;
}

int nsr_gdi_frame(int x, int y, int w, int h, void *bgra, int stride) { return -1; }

void *nsr_cap_open(int x, int y, int *w, int *h) { *w = 0; *h = 0; return NULL; }
int nsr_cap_frame(void *c, int timeoutMs, void *bgra, int stride) { return -1; }
void nsr_cap_close(void *c) { }

void *nsr_enc_open(int w, int h, int fps, int kbps) { return NULL; }
int nsr_enc_frame(void *e, void *bgra, int stride, int64_t ts, int forceKey, uint8_t *o, int cap, int *isKey)
{
    *isKey = 0;
    return -1;
}
void nsr_enc_close(void *e) { }
int nsr_enc_rate(void *e, int kbps) { return 0; }

void *nsr_aud_open(int *rate) { *rate = 0; return NULL; }
int nsr_aud_read(void *a, int16_t *o, int maxFrames) { return -1; }
void nsr_aud_close(void *a) { }
