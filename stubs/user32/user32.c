/* Stand-in for the Windows host's user32.dll, which Linux doesn't have. It holds only the three
   functions that QuavoNia calls, and each does nothing but return: off Windows there are no native
   scroll bars to hide and no window-manager drag to start. Built into user32.dll by user32.targets. */
#include <stdint.h>

int ShowScrollBar(void *hwnd, int bar, int show) { return 1; }

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
