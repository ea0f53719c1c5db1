/* Stand-in for Windows' user32 and kernel32, so that WEInit runs under Mono on Linux.
 * It keeps a table of windows (class name, title, window procedure) and a table of
 * thread-local CBT hooks, and gives the editor's side CreateWindow, SetActiveWindow,
 * SetWindowText and DestroyWindow. It is no window manager: nothing is drawn. */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/syscall.h>

#define GWL_WNDPROC -4
#define WM_SETTEXT 12
#define HCBT_CREATEWND 3
#define HCBT_DESTROYWND 4
#define HCBT_ACTIVATE 5
#define MAX 256

typedef int (*WndProc)(intptr_t hWnd, int msg, int wParam, int lParam);
typedef int (*HookProc)(int code, intptr_t wParam, intptr_t lParam);

struct window { char className[256]; char title[256]; WndProc proc; };
struct hook { HookProc proc; unsigned thread; };

/* Handles are indexes and are never reused, so a stale handle can't name a new window. */
static struct window windows[MAX];
static int windowCount = 1;
static struct hook hooks[MAX];
static int hookCount = 1;
static char *lowText;

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }

static int DefWindowProc(intptr_t hWnd, int msg, int wParam, int lParam)
{
    if (msg == WM_SETTEXT)
    {
        strncpy(windows[hWnd].title, (const char *)(intptr_t)lParam, 255);
    }
    return 0;
}

static int callHooks(int from, int code, intptr_t wParam)
{
    unsigned thread = GetCurrentThreadId();
    for (int h = from; h > 0; h--)
    {
        if (hooks[h].proc && hooks[h].thread == thread)
        {
            return hooks[h].proc(code, wParam, 0);
        }
    }
    return 0;
}

intptr_t SetWindowsHookEx(int type, HookProc proc, intptr_t hMod, unsigned thread)
{
    hooks[hookCount].proc = proc;
    hooks[hookCount].thread = thread;
    return hookCount++;
}

int CallNextHookEx(intptr_t hhk, int code, intptr_t wParam, intptr_t lParam) { return callHooks(hhk - 1, code, wParam); }

int UnhookWindowsHookEx(intptr_t hhk)
{
    hooks[hhk].proc = 0;
    return 1;
}

intptr_t SetWindowLong(intptr_t hWnd, int index, intptr_t value)
{
    intptr_t old = (intptr_t)windows[hWnd].proc;
    if (index == GWL_WNDPROC)
    {
        windows[hWnd].proc = (WndProc)value;
    }
    return old;
}

int CallWindowProc(intptr_t proc, intptr_t hWnd, int msg, int wParam, int lParam) { return ((WndProc)proc)(hWnd, msg, wParam, lParam); }

static int copyText(const char *text, char *buffer, int max)
{
    strncpy(buffer, text, max);
    buffer[max - 1] = 0;
    return strlen(buffer);
}

int GetClassName(intptr_t hWnd, char *buffer, int max) { return copyText(windows[hWnd].className, buffer, max); }

int GetWindowText(intptr_t hWnd, char *buffer, int max) { return copyText(windows[hWnd].title, buffer, max); }

int GetWindowTextLength(intptr_t hWnd) { return strlen(windows[hWnd].title); }

intptr_t CreateWindow(const char *className, const char *title)
{
    intptr_t hWnd = windowCount++;
    strncpy(windows[hWnd].className, className, 255);
    strncpy(windows[hWnd].title, title, 255);
    windows[hWnd].proc = DefWindowProc;
    callHooks(hookCount - 1, HCBT_CREATEWND, hWnd);
    return hWnd;
}

void SetActiveWindow(intptr_t hWnd) { callHooks(hookCount - 1, HCBT_ACTIVATE, hWnd); }

/* The editor is 32-bit and WEInit reads lParam as an int, so the text goes at an address below 2 GiB. */
void SetWindowText(intptr_t hWnd, const char *text)
{
    if (!lowText)
    {
        lowText = mmap((void *)0x10000000, 4096, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    }
    strncpy(lowText, text, 4095);
    windows[hWnd].proc(hWnd, WM_SETTEXT, 0, (int)(intptr_t)lowText);
}

void DestroyWindow(intptr_t hWnd)
{
    callHooks(hookCount - 1, HCBT_DESTROYWND, hWnd);
    memset(&windows[hWnd], 0, sizeof windows[hWnd]);
}
