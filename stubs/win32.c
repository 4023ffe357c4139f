/* Stand-in for the Windows shell under Mono: the two calls the program makes into user32.dll and
 * shell32.dll, built as stubs/libuser32.so and stubs/libshell32.so. It shows no tray icon; it
 * prints each tray call on standard error so that a user or a test can see what the shell got. */
#include <stdint.h>
#include <stdio.h>

/* The id of the TaskbarCreated message; stubs/tray-click sends the same one. */
#define TASKBAR_CREATED 0xC0DE

/* The layout of Tray.Data (NOTIFYICONDATAW), strings in UTF-16. */
typedef struct {
    int32_t cbSize;
    uintptr_t hWnd;
    uint32_t uID, uFlags, uCallbackMessage;
    void *hIcon;
    uint16_t szTip[128];
    uint32_t dwState, dwStateMask;
    uint16_t szInfo[256];
    uint32_t uTimeout;
    uint16_t szInfoTitle[64];
    uint32_t dwInfoFlags;
    uint8_t guidItem[16];
    void *hBalloonIcon;
} NotifyData;

unsigned int RegisterWindowMessage(const uint16_t *name)
{
    (void)name;
    return TASKBAR_CREATED;
}

/* Prints a UTF-16 string of at most max units as UTF-8. */
static void print16(const uint16_t *text, int max)
{
    for (int i = 0; i < max && text[i]; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) fputc(c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* message: 0 add, 1 modify, 2 delete. */
int Shell_NotifyIcon(uint32_t message, NotifyData *data)
{
    if (message == 0) {
        fprintf(stderr, "tray: add hwnd=0x%lx callback=0x%x tip=", (unsigned long)data->hWnd, data->uCallbackMessage);
        print16(data->szTip, 128);
    } else if (message == 1 && (data->uFlags & 0x10)) {
        fputs("tray: balloon title=", stderr);
        print16(data->szInfoTitle, 64);
        fputs(" text=", stderr);
        print16(data->szInfo, 256);
    } else if (message == 2) {
        fputs("tray: delete", stderr);
    } else {
        fprintf(stderr, "tray: message %u", message);
    }
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
