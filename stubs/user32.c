/* Stand-in for the Windows host call SetLayeredWindowAttributes (user32.dll), which lets the
 * program run under Mono. Built as libuser32.dll.so, which Mono loads for "user32.dll". It does
 * not change the window: it only reports its arguments on stderr and answers success. */
#include <stdint.h>
#include <stdio.h>

int SetLayeredWindowAttributes(void *hwnd, uint32_t crKey, uint8_t bAlpha, uint32_t dwFlags)
{
    fprintf(stderr, "SetLayeredWindowAttributes: key=0x%06X alpha=%u flags=0x%X\n", crKey, bAlpha, dwFlags);
    return 1;
}
