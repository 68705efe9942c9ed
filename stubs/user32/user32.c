/* Stand-in for user32.dll's SendMessageTimeout on machines without Windows: Mono loads this libuser32.so for
 * [DllImport("user32.dll")]. There is no window here to receive a broadcast, so the message reaches nobody and the
 * call succeeds with a zero result, as a broadcast to no top-level window does on Windows. */
#include <stdint.h>

static intptr_t send_message_timeout(void *hwnd, uint32_t msg, uintptr_t wparam, const void *lparam,
                                     uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam; (void)flags; (void)timeout;
    if (result)
        *result = 0;
    return 1;
}

intptr_t SendMessageTimeout(void *hwnd, uint32_t msg, uintptr_t wparam, const void *lparam,
                            uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    return send_message_timeout(hwnd, msg, wparam, lparam, flags, timeout, result);
}

intptr_t SendMessageTimeoutW(void *hwnd, uint32_t msg, uintptr_t wparam, const void *lparam,
                             uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    return send_message_timeout(hwnd, msg, wparam, lparam, flags, timeout, result);
}
