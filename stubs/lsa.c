/*
 * Stand-in for the parts of Windows' credui.dll, secur32.dll and advapi32.dll that the credential
 * provider calls, which don't exist off Windows. The build compiles this file into libcredui.so,
 * libsecur32.so and libadvapi32.so, which Mono loads for credui.dll, secur32.dll and advapi32.dll.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

typedef struct { uint16_t Length, MaximumLength; WCHAR *Buffer; } UNICODE_STRING;
typedef struct { uint16_t Length, MaximumLength; char *Buffer; } ANSI_STRING;

typedef struct {
    int32_t MessageType; /* KERB_LOGON_SUBMIT_TYPE */
    UNICODE_STRING LogonDomainName, UserName, Password;
    uint32_t LogonIdLow, LogonIdHigh;
} KERB_INTERACTIVE_UNLOCK_LOGON;

#define KerbInteractiveLogon 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define STATUS_NO_SUCH_PACKAGE 0xC00000FEu

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* Copies n characters to the end of the packed buffer and points the string at them by offset. */
static void put(uint8_t *base, size_t *end, UNICODE_STRING *us, const WCHAR *s, size_t n)
{
    memcpy(base + *end, s, n * sizeof(WCHAR));
    us->Length = us->MaximumLength = (uint16_t)(n * sizeof(WCHAR));
    us->Buffer = (WCHAR *)(uintptr_t)*end;
    *end += n * sizeof(WCHAR);
}

/* Packs "DOMAIN\user" and the password into a KERB_INTERACTIVE_UNLOCK_LOGON with the strings after it. */
int CredPackAuthenticationBuffer(int flags, const WCHAR *userName, const WCHAR *password, uint8_t *packed, int *size)
{
    size_t name = wlen(userName), pwd = wlen(password), start = name;
    while (start > 0 && userName[start - 1] != '\\') start--; /* the user name follows the backslash, if any */
    const WCHAR *user = userName + start;
    size_t domain = start ? start - 1 : 0, userLen = name - start;
    size_t needed = sizeof(KERB_INTERACTIVE_UNLOCK_LOGON) + (domain + userLen + pwd) * sizeof(WCHAR);
    (void)flags;
    if (packed == NULL || (size_t)*size < needed) {
        *size = (int)needed;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    KERB_INTERACTIVE_UNLOCK_LOGON *logon = (KERB_INTERACTIVE_UNLOCK_LOGON *)packed;
    size_t end = sizeof(*logon);
    memset(logon, 0, sizeof(*logon));
    logon->MessageType = KerbInteractiveLogon;
    put(packed, &end, &logon->LogonDomainName, userName, domain);
    put(packed, &end, &logon->UserName, user, userLen);
    put(packed, &end, &logon->Password, password, pwd);
    *size = (int)end;
    return 1;
}

uint32_t LsaConnectUntrusted(void **lsaHandle)
{
    *lsaHandle = malloc(1);
    return 0;
}

uint32_t LsaLookupAuthenticationPackage(void *lsaHandle, const ANSI_STRING *packageName, uint32_t *authenticationPackage)
{
    static const char *packages[] = { "MICROSOFT_AUTHENTICATION_PACKAGE_V1_0", "Kerberos", "Negotiate" };
    (void)lsaHandle;
    for (uint32_t i = 0; i < sizeof(packages) / sizeof(packages[0]); i++) {
        if (strlen(packages[i]) == packageName->Length && memcmp(packages[i], packageName->Buffer, packageName->Length) == 0) {
            *authenticationPackage = i;
            return 0;
        }
    }
    return STATUS_NO_SUCH_PACKAGE;
}

uint32_t LsaDeregisterLogonProcess(void *lsaHandle)
{
    free(lsaHandle);
    return 0;
}

int32_t LsaNtStatusToWinError(uint32_t status)
{
    switch (status) {
    case 0: return 0;
    case 0xC000006Du: return 1326; /* STATUS_LOGON_FAILURE: ERROR_LOGON_FAILURE */
    case 0xC0000234u: return 1909; /* STATUS_ACCOUNT_LOCKED_OUT: ERROR_ACCOUNT_LOCKED_OUT */
    case 0xC0000072u: return 1331; /* STATUS_ACCOUNT_DISABLED: ERROR_ACCOUNT_DISABLED */
    case 0xC0000071u: return 1330; /* STATUS_PASSWORD_EXPIRED: ERROR_PASSWORD_EXPIRED */
    default: return 317;           /* ERROR_MR_MID_NOT_FOUND */
    }
}
