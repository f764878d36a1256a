/*
 * service.c - stand-in for the desktop functions of user32 that RaldeVia's helper calls
 * (src/HelperServer.cs): OpenInputDesktop, GetUserObjectInformationW,
 * SetThreadDesktop, CloseDesktop. NOT part of the product; built into the same library as
 * win32.c (see Makefile).
 *
 * X11 has no separate desktops like the UAC prompt or the lock screen, so the input desktop is
 * always the normal one, "Default", as Windows reports it when no prompt or lock screen is up.
 * The helper then answers a capture with StatusNotSecure and sends input as usual.
 * The service's own calls (WTSGetActiveConsoleSessionId, CreateProcessAsUser, SendSAS, ...) have
 * no stand-in: the service cannot run here (Mono has no service manager).
 */
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE, *HDESK;
#define TRUE 1
#define FALSE 0
#define UOI_NAME 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87

/* One fake handle for the one desktop; the value only has to be non-zero and recognisable. */
#define DEFAULT_DESKTOP ((HDESK)(uintptr_t)0x6D0001u)

HDESK OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access)
{
    (void)flags; (void)inherit; (void)access;
    return DEFAULT_DESKTOP;
}

/* UOI_NAME: the name in UTF-16 with its terminating zero; needed is in bytes, as on Windows. */
BOOL GetUserObjectInformationW(HANDLE obj, int index, void *info, DWORD length, DWORD *needed)
{
    static const uint16_t name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    if (obj != DEFAULT_DESKTOP || index != UOI_NAME)
        return FALSE;
    if (needed) *needed = sizeof name;
    if (!info || length < sizeof name)
        return FALSE;
    memcpy(info, name, sizeof name);
    return TRUE;
}

BOOL SetThreadDesktop(HDESK desktop) { return desktop == DEFAULT_DESKTOP; }

BOOL CloseDesktop(HDESK desktop) { return desktop == DEFAULT_DESKTOP; }
