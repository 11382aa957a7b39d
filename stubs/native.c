/* Stand-in for the user32.dll and kernel32.dll calls that src/ makes, built only for non-Windows
 * builds and mapped in by stubs/app.config. Hotkeys are kept in a table of this process, key
 * state is read from the X server's keyboard, and display devices answer with the screen's own
 * name. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

typedef uint16_t wchar16;

#define MAX_HOTKEYS 16
static struct { void *window; int id; unsigned modifiers, key, used; } hotkeys[MAX_HOTKEYS];

/* 0x4000 (no repeat) does not make a chord distinct; the same modifiers and key fail while held. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) {
    int i, free = -1;
    modifiers &= ~0x4000u;
    for (i = 0; i < MAX_HOTKEYS; i++) {
        if (hotkeys[i].used && hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
        if (!hotkeys[i].used && free < 0) free = i;
    }
    if (free < 0) return 0;
    hotkeys[free].window = window; hotkeys[free].id = id;
    hotkeys[free].modifiers = modifiers; hotkeys[free].key = key; hotkeys[free].used = 1;
    return 1;
}

int UnregisterHotKey(void *window, int id) {
    int i;
    for (i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i].used = 0; return 1; }
    return 0;
}

/* 0x8000 while the key is down on the X keyboard: VK 0x11 Control, 0x12 Alt, letters by their code. */
short GetAsyncKeyState(int vk) {
    static Display *display;
    char keys[32];
    KeySym syms[2] = { NoSymbol, NoSymbol };
    int i, down = 0;
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    if (vk == 0x11) { syms[0] = XK_Control_L; syms[1] = XK_Control_R; }
    else if (vk == 0x12) { syms[0] = XK_Alt_L; syms[1] = XK_Alt_R; }
    else if (vk >= 'A' && vk <= 'Z') syms[0] = XK_a + (vk - 'A');
    XQueryKeymap(display, keys);
    for (i = 0; i < 2; i++) {
        KeyCode code = syms[i] == NoSymbol ? 0 : XKeysymToKeycode(display, syms[i]);
        if (code && (keys[code / 8] & (1 << (code % 8)))) down = 1;
    }
    return down ? (short)0x8000 : 0;
}

unsigned SetThreadExecutionState(unsigned flags) {
    static unsigned state = 0x80000000u;
    unsigned previous = state;
    state = flags;
    return previous;
}

/* DISPLAY_DEVICEW: cb, DeviceName[32], DeviceString[128], StateFlags, DeviceID[128], DeviceKey[128]. */
typedef struct {
    uint32_t cb;
    wchar16 DeviceName[32], DeviceString[128];
    uint32_t StateFlags;
    wchar16 DeviceID[128], DeviceKey[128];
} DisplayDevice;

static void copy(wchar16 *target, const wchar16 *source, int size) {
    int i;
    for (i = 0; i < size - 1 && source[i]; i++) target[i] = source[i];
    target[i] = 0;
}

/* The monitor of an X screen is named by the screen itself: "Display 0" stays "Display 0". */
int EnumDisplayDevicesW(const wchar16 *device, uint32_t index, DisplayDevice *info, uint32_t flags) {
    static const wchar16 screen[] = { 'X', ' ', 's', 'c', 'r', 'e', 'e', 'n', 0 };
    if (!device || index != 0 || !info) return 0;
    copy(info->DeviceName, device, 32);
    copy(info->DeviceString, screen, 128);
    copy(info->DeviceID, device, 128);
    info->DeviceKey[0] = 0;
    info->StateFlags = 1;
    return 1;
}
