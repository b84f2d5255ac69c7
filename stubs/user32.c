/*
 * Stand-in, built and loaded off Windows only, for the two user32.dll calls that
 * SomDoJogo.AcharProcessoDaJanela makes, answered by the X server: a window handle is an X window
 * id (what Mono's Form.Handle is), and its owner's pid comes from the X-Resource extension.
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

static int falhou;
static int anota(Display *d, XErrorEvent *e) { falhou = 1; return 0; }

static Display *tela(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

int IsWindow(intptr_t hwnd)
{
    Display *d = tela();
    if (!d || !hwnd) return 0;
    XWindowAttributes a;
    /* a bad id raises BadWindow: noted here instead of ending the process */
    int (*antes)(Display *, XErrorEvent *) = XSetErrorHandler(anota);
    falhou = 0;
    int ok = XGetWindowAttributes(d, (Window)hwnd, &a);
    XSync(d, False);
    XSetErrorHandler(antes);
    return ok && !falhou;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    Display *d = tela();
    *pid = 0;
    if (!d) return 0;
    XResClientIdSpec pedido = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    long n = 0;
    XResClientIdValue *ids = NULL;
    if (XResQueryClientIds(d, 1, &pedido, &n, &ids) != Success) return 0;
    for (long i = 0; i < n; i++)
        if (XResGetClientPid(&ids[i]) > 0) *pid = (uint32_t)XResGetClientPid(&ids[i]);
    XResClientIdsDestroy(n, ids);
    /* Linux has no window thread to name: the owner's main thread id is its pid */
    return *pid;
}
