/*
 * Stand-in for Windows' user32.dll, which WindowMessage calls through DllImport; there is no
 * window system here. Mono loads this library as libuser32.dll.so from the folder of LanriVio.dll.
 * It holds only the two calls that WindowMessage makes:
 * - FindWindow finds the receiving window only when its class name equals the environment
 *   variable USER32_STUB_CLASS, and else returns 0 (no window);
 * - SendMessage with WM_COPYDATA writes dwData and the cbData bytes at lpData as one line to the
 *   file named by USER32_STUB_OUT, or to standard output when it is unset.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_COPYDATA 0x4a

typedef struct
{
    intptr_t dwData;
    uint32_t cbData;
    const void *lpData;
} COPYDATASTRUCT;

intptr_t FindWindow(const char *className, const char *windowName)
{
    const char *receiver = getenv("USER32_STUB_CLASS");

    (void)windowName;
    return receiver != NULL && className != NULL && strcmp(className, receiver) == 0;
}

int32_t SendMessage(intptr_t hWnd, uint32_t msg, intptr_t wParam, const COPYDATASTRUCT *data)
{
    const char *path = getenv("USER32_STUB_OUT");
    FILE *out;

    (void)wParam;
    if (hWnd == 0 || msg != WM_COPYDATA || data == NULL)
    {
        return 0;
    }

    out = path != NULL ? fopen(path, "a") : stdout;
    if (out == NULL)
    {
        return 0;
    }

    fprintf(out, "%ld ", (long)data->dwData);
    fwrite(data->lpData, 1, data->cbData, out);
    fputc('\n', out);
    if (out == stdout)
    {
        fflush(out);
    }
    else
    {
        fclose(out);
    }

    return 1;
}
