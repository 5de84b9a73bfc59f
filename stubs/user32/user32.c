/* Stand-in for the one call of Windows' user32.dll that the launcher makes under Mono:
 * GetAsyncKeyState, for the left and right Shift, Ctrl and Alt keys (KeyCapture). It answers
 * from the X server's key state. Jugar.exe.config maps user32.dll to this library; .NET on
 * Windows ignores that map and calls the real user32. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

short GetAsyncKeyState(int vk)
{
    static Display *display;
    /* VK_LSHIFT 0xA0 up to VK_RMENU 0xA5, in the order of Windows' virtual-key codes. */
    static const KeySym keys[] = { XK_Shift_L, XK_Shift_R, XK_Control_L, XK_Control_R, XK_Alt_L, XK_Alt_R };
    char state[32];
    KeyCode code;
    if (vk < 0xA0 || vk > 0xA5) return 0;
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    code = XKeysymToKeycode(display, keys[vk - 0xA0]);
    XQueryKeymap(display, state);
    /* The high bit, 0x8000, means the key is down now. */
    return code && (state[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}
