/* Stand-in for the three user32.dll functions that WinAPI.GetTrayRectangle calls, which the
 * Windows taskbar answers. Mono loads it beside the program as libuser32.so. The notification
 * area is the tray that the start command puts at the bottom right of the X screen
 * (trayer, TRAY_WIDTH x TRAY_HEIGHT pixels). */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

#define TRAY_WIDTH 100
#define TRAY_HEIGHT 30

#define SHELL_TRAY_WND ((void *)1)
#define TRAY_NOTIFY_WND ((void *)2)

typedef struct { int32_t left, top, right, bottom; } RECT;

void *FindWindow(const char *className, const char *windowName)
{
    return className && strcmp(className, "Shell_TrayWnd") == 0 ? SHELL_TRAY_WND : NULL;
}

void *FindWindowEx(void *parent, void *childAfter, const char *className, const char *windowName)
{
    return parent == SHELL_TRAY_WND && className && strcmp(className, "TrayNotifyWnd") == 0 ? TRAY_NOTIFY_WND : NULL;
}

int GetWindowRect(void *window, RECT *rect)
{
    Display *display;
    if (window != TRAY_NOTIFY_WND || !(display = XOpenDisplay(NULL)))
        return 0;
    rect->right = DisplayWidth(display, DefaultScreen(display));
    rect->bottom = DisplayHeight(display, DefaultScreen(display));
    rect->left = rect->right - TRAY_WIDTH;
    rect->top = rect->bottom - TRAY_HEIGHT;
    XCloseDisplay(display);
    return 1;
}
