/* Stand-in for wintrust.dll (Windows) on Linux/Mono, built as libwintrust.so.
 * WinVerifyTrust always answers TRUST_E_NOSIGNATURE: the file carries no signature. */
#include <stdint.h>

int32_t WinVerifyTrust(void *hwnd, void *action, void *data)
{
    (void)hwnd; (void)action; (void)data;
    return (int32_t)0x800B0100;  /* TRUST_E_NOSIGNATURE; Windows LONG is 32-bit */
}
