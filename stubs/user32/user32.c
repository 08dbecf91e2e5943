/* Stand-in for Windows' user32.dll under Mono: SendMessageW does nothing (Mono's TextBox has no cue banner to set). */
#include <stdint.h>

intptr_t SendMessageW(void *hWnd, int msg, intptr_t wParam, const void *lParam) { return 0; }
