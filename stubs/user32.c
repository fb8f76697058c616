/* Stand-in for the Windows user32.dll entry points that 软件管家 declares, for Mono off Windows.
   Each call does nothing and returns the value Windows gives when nothing was done. */
#include <stdint.h>

typedef intptr_t handle_t;

int SetProcessDPIAware(void) { return 0; }
handle_t FindWindow(const void *class_name, const void *window_name) { return 0; }
handle_t FindWindowW(const void *class_name, const void *window_name) { return 0; }
int ShowWindow(handle_t window, int command) { return 0; }
int SetForegroundWindow(handle_t window) { return 0; }
int ReleaseCapture(void) { return 0; }
handle_t SendMessage(handle_t window, int message, handle_t wparam, handle_t lparam) { return 0; }
handle_t SendMessageA(handle_t window, int message, handle_t wparam, handle_t lparam) { return 0; }
handle_t SendMessageW(handle_t window, int message, handle_t wparam, handle_t lparam) { return 0; }
int DestroyIcon(handle_t icon) { return 0; }
