/* Stand-in for user32's GetAsyncKeyState off Windows: reads the X display's keyboard (letters, digits, F1-F24). */
#include <X11/Xlib.h>
#include <X11/keysym.h>

short GetAsyncKeyState(int vk) {
    static Display *d;
    char keys[32];
    KeySym sym = vk >= 'A' && vk <= 'Z' ? XK_a + vk - 'A' : vk >= '0' && vk <= '9' ? XK_0 + vk - '0'
        : vk >= 0x70 && vk <= 0x87 ? XK_F1 + vk - 0x70 : NoSymbol;
    if (sym == NoSymbol || (!d && !(d = XOpenDisplay(NULL)))) return 0;
    KeyCode c = XKeysymToKeycode(d, sym);
    XQueryKeymap(d, keys);
    return c && keys[c / 8] & (1 << c % 8) ? (short)0x8000 : 0;
}
