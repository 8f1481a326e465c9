/* Stand-in for the few user32/kernel32 functions the program calls, for running under Mono on
   Linux (mapped by Seltaro.exe.config). There are no Windows here: each answers "nothing there"
   (no windows found, nothing drawn, no text conversion), so the callers take their fallback paths. */
#include <stdint.h>

typedef int (*enum_proc)(void *hwnd, void *arg);

intptr_t SendMessageW(void *hwnd, int message, void *wparam, const void *text) { return 0; }
int EnumWindows(enum_proc callback, void *arg) { return 1; }
int IsWindowVisible(void *hwnd) { return 0; }
int GetWindowText(void *hwnd, void *text, int length) { return 0; }
int IsWindow(void *hwnd) { return 0; }
int IsIconic(void *hwnd) { return 0; }
int GetWindowRect(void *hwnd, void *rect) { return 0; }
int PrintWindow(void *hwnd, void *dc, unsigned flags) { return 0; }
int DestroyIcon(void *icon) { return 0; }
unsigned GetWindowThreadProcessId(void *hwnd, unsigned *id) { if (id) *id = 0; return 0; }
void *SetParent(void *child, void *parent) { return 0; }
int GetWindowLong(void *hwnd, int index) { return 0; }
int SetWindowLong(void *hwnd, int index, int value) { return 0; }
int MoveWindow(void *hwnd, int x, int y, int w, int h, int repaint) { return 0; }
int PostMessage(void *hwnd, unsigned message, void *a, void *b) { return 0; }
int LCMapStringEx(const void *locale, unsigned flags, const void *source, int length, void *output, int capacity, void *version, void *reserved, void *sort) { return 0; }
