/* Stand-in for the Win32 calls the program makes through DllImport (kernel32, user32, winmm), which
   Mono on this machine does not have. App.config maps those DLLs to this library. Plain: there is no
   Windows desktop here, so no window of another program is in front, no key is held down, typed keys
   go nowhere, and no joystick is plugged in. */
#include <stdint.h>

int AllocConsole(void) { return 1; }                      /* the process already has its terminal */
int SetForegroundWindow(void *hwnd) { return hwnd != 0; }
int ShowWindow(void *hwnd, int cmd) { return 0; }          /* "was hidden" */
void *GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
short GetAsyncKeyState(int vk) { return 0; }
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) { }

#define JOYERR_PARMS 165
#define JOYERR_UNPLUGGED 167
uint32_t joyGetNumDevs(void) { return 0; }
int joyGetPosEx(int id, void *info) { return JOYERR_UNPLUGGED; }
int joyGetDevCapsW(intptr_t id, void *caps, int size) { return JOYERR_PARMS; }
