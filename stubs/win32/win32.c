/* Stand-in for the Windows API that the program calls (user32, kernel32, shell32), which is not on
   this machine. There is no Windows desktop here: no window is ever found and nothing is sent.
   Built as libuser32.so, libkernel32.so and libshell32.so by win32.targets. */
#include <stdint.h>

int FindWindow(const char *className, const char *windowName) { return 0; }
int GetParent(int hWnd) { return 0; }
int SendMessage(int hWnd, unsigned int msg, int wParam, int lParam) { return 0; }
int SetForegroundWindow(int hWnd) { return 1; }

intptr_t GetCurrentProcess(void) { return -1; }
int SetProcessWorkingSetSize(intptr_t process, int minimumSize, int maximumSize) { return 1; }

void SHChangeNotify(int eventId, unsigned int flags, void *item1, void *item2) { }
