/*
 * Stand-in for the Windows DLLs the project calls (kernel32, setupapi, user32, ole32, srclient, advapi32,
 * wtsapi32 and the touch-controller SDK cdciapi), for running under Mono on Linux: Mono maps those DLL names to
 * this library (<dllmap> entries in PrisaRix.Core.dll.config / PrisaRixWindowsService.exe.config).
 *
 * Build: gcc -shared -fPIC -o libprisarixwin32.so stubs/win32/win32stub.c
 *
 * What it answers, and from where:
 *  - The machine comes from the stand-in machine description (format at the top of stubs/machine/sample.machine):
 *    env var PRISARIX_MACHINE, else the first stubs/machine/sample.machine found walking up from the folder of
 *    this library.
 *      SetupAPI devices      = the [Win32_PnPSignedDriver] sections (Native.HardwareIDs, else HardWareID;
 *                              Native.DeviceStatus for SPDRP 0x22)
 *      GetSystemPowerStatus  = [Power]          WTSGetActiveConsoleSessionId / WTSQueryUserToken = [Session]
 *      EnumDisplayDevices    = [Win32_VideoController] adapters, [Win32_DesktopMonitor] monitors (on adapter 1)
 *      SRSetRestorePointW    = [SystemRestore] (Enabled=0 disables it)
 *      cdciapi               = [TouchController] (without it CDCI_Connect reports no device)
 *  - What the machine is asked to do is recorded, one tab-separated line each, in the state file (env var
 *    PRISARIX_MACHINE_STATE, else "<machine file>.state"); nothing is really done to this machine:
 *      REBOOT <time> <flags> <reason>                         (ExitWindowsEx; needs SeShutdownPrivilege enabled)
 *      RESTORE-BEGIN <time> <seq> <type> <description>        (SRSetRestorePointW; seq = 1 + highest begun)
 *      RESTORE-END <time> <seq>  /  RESTORE-CANCEL <time> <seq>
 *  - Errors are reported as Win32 error codes in errno: Mono's Marshal.GetLastWin32Error reads errno after a
 *    DllImport declared SetLastError=true.
 *  - Tokens are uids and process handles are pids (Mono's WindowsIdentity(IntPtr) reads a token as a uid).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR16;
typedef void *HANDLE;
#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

/* Win32 error codes */
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_TOKEN 1008
#define ERROR_SERVICE_DISABLED 1058
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_USER_BUFFER 1784

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------------------------------------------------
 * Machine description
 * ------------------------------------------------------------------------------------------------------------ */

typedef struct { char *key; char *value; } kv_t;
typedef struct { char *name; kv_t *kv; int nkv; } section_t;
typedef struct { section_t *sections; int count; char *path; } machine_t;

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* The machine file: PRISARIX_MACHINE, else stubs/machine/sample.machine above this library's folder. */
static char *machine_path(void)
{
    const char *env = getenv("PRISARIX_MACHINE");
    Dl_info info;
    char dir[PATH_MAX], candidate[PATH_MAX + 64];
    char *slash;

    if (env && *env)
        return strdup(env);
    if (!dladdr((void *)machine_path, &info) || !info.dli_fname || !realpath(info.dli_fname, dir))
        return NULL;
    while ((slash = strrchr(dir, '/')) != NULL) {
        *slash = '\0';
        snprintf(candidate, sizeof candidate, "%s/stubs/machine/sample.machine", dir);
        if (access(candidate, R_OK) == 0)
            return strdup(candidate);
    }
    return NULL;
}

static void machine_free(machine_t *m)
{
    int i, j;
    for (i = 0; i < m->count; i++) {
        for (j = 0; j < m->sections[i].nkv; j++) {
            free(m->sections[i].kv[j].key);
            free(m->sections[i].kv[j].value);
        }
        free(m->sections[i].kv);
        free(m->sections[i].name);
    }
    free(m->sections);
    free(m->path);
    memset(m, 0, sizeof *m);
}

/* Reads the machine file; returns 0, or a Win32 error code. Keys lose their ":type" suffix. */
static int machine_load(machine_t *m)
{
    FILE *f;
    char line[4096];
    section_t *current = NULL;

    memset(m, 0, sizeof *m);
    m->path = machine_path();
    if (!m->path || !(f = fopen(m->path, "r"))) {
        fprintf(stderr, "win32stub: machine description not found (%s)\n", m->path ? m->path : "set PRISARIX_MACHINE");
        free(m->path);
        m->path = NULL;
        return ERROR_FILE_NOT_FOUND;
    }
    while (fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq, *colon;
        if (!*s || *s == '#' || *s == ';')
            continue;
        if (*s == '[') {
            char *close = strrchr(s, ']');
            if (close) *close = '\0';
            m->sections = realloc(m->sections, sizeof(section_t) * (m->count + 1));
            current = &m->sections[m->count++];
            current->name = strdup(trim(s + 1));
            current->kv = NULL;
            current->nkv = 0;
            continue;
        }
        if (!current || !(eq = strchr(s, '=')))
            continue;
        *eq = '\0';
        if ((colon = strchr(s, ':')) != NULL)
            *colon = '\0';
        current->kv = realloc(current->kv, sizeof(kv_t) * (current->nkv + 1));
        current->kv[current->nkv].key = strdup(trim(s));
        current->kv[current->nkv].value = strdup(trim(eq + 1));
        current->nkv++;
    }
    fclose(f);
    return 0;
}

static const char *section_get(const section_t *s, const char *key)
{
    int i;
    const char *found = NULL;
    for (i = 0; s && i < s->nkv; i++)
        if (strcasecmp(s->kv[i].key, key) == 0)
            found = s->kv[i].value;
    return found;
}

/* The index-th section of that name, or NULL. */
static const section_t *machine_section(const machine_t *m, const char *name, int index)
{
    int i;
    for (i = 0; i < m->count; i++)
        if (strcasecmp(m->sections[i].name, name) == 0 && index-- == 0)
            return &m->sections[i];
    return NULL;
}

static long section_long(const section_t *s, const char *key, long fallback)
{
    const char *v = section_get(s, key);
    char *end;
    long n;
    if (!v || !*v)
        return fallback;
    n = strtol(v, &end, 0);
    return *end ? fallback : n;
}

/* ------------------------------------------------------------------------------------------------------------
 * State file (what the machine was asked to do)
 * ------------------------------------------------------------------------------------------------------------ */

static char *state_path(void)
{
    const char *env = getenv("PRISARIX_MACHINE_STATE");
    char *machine, *path;
    if (env && *env)
        return strdup(env);
    if (!(machine = machine_path()))
        return NULL;
    path = malloc(strlen(machine) + 7);
    sprintf(path, "%s.state", machine);
    free(machine);
    return path;
}

/* Appends "event \t time \t details"; returns 0 or a Win32 error code. */
static int state_append(const char *event, const char *details)
{
    char *path = state_path();
    char stamp[32];
    time_t now = time(NULL);
    FILE *f;
    if (!path || !(f = fopen(path, "a"))) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fprintf(f, "%s\t%s\t%s\n", event, stamp, details);
    fclose(f);
    free(path);
    return 0;
}

/* Restore points in the state file: the highest begun sequence number, and whether seq is begun and still open. */
static int64_t restore_scan(int64_t seq, int *open)
{
    char *path = state_path();
    char line[1024];
    int64_t highest = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    *open = 0;
    free(path);
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        char event[32];
        long long n;
        if (sscanf(line, "%31s %*s %lld", event, &n) != 2)
            continue;
        if (strcmp(event, "RESTORE-BEGIN") == 0) {
            if (n > highest) highest = n;
            if (n == seq) *open = 1;
        } else if ((strcmp(event, "RESTORE-END") == 0 || strcmp(event, "RESTORE-CANCEL") == 0) && n == seq) {
            *open = 0;
        }
    }
    fclose(f);
    return highest;
}

/* ------------------------------------------------------------------------------------------------------------
 * Text helpers
 * ------------------------------------------------------------------------------------------------------------ */

/* UTF-8 to UTF-16 (no terminator); returns the number of code units written (out may be NULL to count). */
static size_t utf8_to_utf16(const char *s, WCHAR16 *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            c -= 0x10000;
            if (out) { out[n] = (WCHAR16)(0xD800 | (c >> 10)); out[n + 1] = (WCHAR16)(0xDC00 | (c & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR16)c;
            n++;
        }
    }
    return n;
}

/* UTF-16 (NUL-terminated) to a malloc'd UTF-8 string. */
static char *utf16_to_utf8(const WCHAR16 *w)
{
    size_t len = 0, n = 0;
    char *out;
    while (w && w[len]) len++;
    out = malloc(len * 3 + 1);
    for (size_t i = 0; i < len; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len) { c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00); i++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = '\0';
    return out;
}

/* ------------------------------------------------------------------------------------------------------------
 * ole32
 * ------------------------------------------------------------------------------------------------------------ */

/* The service sets process-wide COM security once, at start; there is no COM here, so it succeeds. */
EXPORT int32_t CoInitializeSecurity(void *sd, int32_t authSvcCount, void *authSvc, void *reserved1, int32_t authnLevel,
                                    int32_t impLevel, void *authList, int32_t capabilities, void *reserved3)
{
    return 0;
}

/* ------------------------------------------------------------------------------------------------------------
 * setupapi: device information sets are snapshots of the [Win32_PnPSignedDriver] sections
 * ------------------------------------------------------------------------------------------------------------ */

#define SPDRP_HARDWAREID 0x01
#define SPDRP_INSTALL_STATE 0x22 /* DWORD, 0 = installed and working */
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define DEVICE_SET_SLOTS 64

typedef struct {
    uint32_t cbSize;
    uint8_t ClassGuid[16];
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct { WCHAR16 *hardwareIds; uint32_t hardwareIdsBytes; uint32_t status; } device_t;
typedef struct { intptr_t handle; device_t *devices; int count; } device_set_t;

/* The last DEVICE_SET_SLOTS sets not destroyed are kept and the oldest is dropped; a handle is a counter, so a
 * destroyed or dropped set's handle is refused. */
static device_set_t g_sets[DEVICE_SET_SLOTS];
static intptr_t g_last_handle;

static device_set_t *device_set(void *handle)
{
    intptr_t h = (intptr_t)handle;
    device_set_t *set = h >= 1 ? &g_sets[h % DEVICE_SET_SLOTS] : NULL;
    return (set && set->handle == h) ? set : NULL;
}

static void device_set_free(device_set_t *set)
{
    int i;
    for (i = 0; i < set->count; i++)
        free(set->devices[i].hardwareIds);
    free(set->devices);
    memset(set, 0, sizeof *set);
}

/* The handle is a small number. */
EXPORT void *SetupDiGetClassDevsW(const void *classGuid, const WCHAR16 *enumerator, void *hwndParent, DWORD flags)
{
    machine_t m;
    const section_t *s;
    device_set_t set = { 0, NULL, 0 };
    void *handle;
    int err = machine_load(&m), i;

    if (err) {
        errno = err;
        return INVALID_HANDLE_VALUE;
    }
    for (i = 0; (s = machine_section(&m, "Win32_PnPSignedDriver", i)) != NULL; i++) {
        const char *ids = section_get(s, "Native.HardwareIDs");
        device_t *d;
        char *copy, *id, *save;
        size_t units = 0;
        if (!ids || !*ids)
            ids = section_get(s, "HardWareID");
        if (!ids || !*ids)
            continue;
        set.devices = realloc(set.devices, sizeof(device_t) * (set.count + 1));
        d = &set.devices[set.count++];
        d->status = (uint32_t)section_long(s, "Native.DeviceStatus", 0);
        /* REG_MULTI_SZ: each ID NUL-terminated, then one more NUL */
        d->hardwareIds = malloc((strlen(ids) + 2) * 2 * sizeof(WCHAR16));
        copy = strdup(ids);
        for (id = strtok_r(copy, ";", &save); id; id = strtok_r(NULL, ";", &save)) {
            id = trim(id);
            if (!*id) continue;
            units += utf8_to_utf16(id, d->hardwareIds + units);
            d->hardwareIds[units++] = 0;
        }
        d->hardwareIds[units++] = 0;
        d->hardwareIdsBytes = (uint32_t)(units * sizeof(WCHAR16));
        free(copy);
    }
    machine_free(&m);

    pthread_mutex_lock(&g_lock);
    if (g_last_handle == INT32_MAX)
        g_last_handle = 0;
    set.handle = ++g_last_handle;
    device_set_free(&g_sets[set.handle % DEVICE_SET_SLOTS]);
    g_sets[set.handle % DEVICE_SET_SLOTS] = set;
    handle = (void *)set.handle;
    pthread_mutex_unlock(&g_lock);
    errno = ERROR_SUCCESS;
    return handle;
}

EXPORT BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    device_set_t *set;
    pthread_mutex_lock(&g_lock);
    if ((set = device_set(deviceInfoSet)) != NULL)
        device_set_free(set);
    pthread_mutex_unlock(&g_lock);
    errno = set ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
    return set ? TRUE : FALSE;
}

EXPORT BOOL SetupDiEnumDeviceInfo(void *deviceInfoSet, DWORD memberIndex, SP_DEVINFO_DATA *data)
{
    device_set_t *set = device_set(deviceInfoSet);
    if (!set) { errno = ERROR_INVALID_HANDLE; return FALSE; }
    if (!data || data->cbSize != sizeof(SP_DEVINFO_DATA)) { errno = ERROR_INVALID_USER_BUFFER; return FALSE; }
    if (memberIndex >= (DWORD)set->count) { errno = ERROR_NO_MORE_ITEMS; return FALSE; }
    memset(data->ClassGuid, 0, sizeof data->ClassGuid);
    data->DevInst = memberIndex + 1;
    data->Reserved = (uintptr_t)deviceInfoSet;
    errno = ERROR_SUCCESS;
    return TRUE;
}

EXPORT BOOL SetupDiGetDeviceRegistryPropertyW(void *deviceInfoSet, SP_DEVINFO_DATA *data, DWORD property, DWORD *regDataType,
                                              uint8_t *buffer, DWORD bufferSize, DWORD *requiredSize)
{
    device_set_t *set = device_set(deviceInfoSet);
    const device_t *d;
    const void *value;
    DWORD size, type;

    if (!set) { errno = ERROR_INVALID_HANDLE; return FALSE; }
    if (!data || data->DevInst < 1 || data->DevInst > (DWORD)set->count) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    d = &set->devices[data->DevInst - 1];
    if (property == SPDRP_HARDWAREID) {
        value = d->hardwareIds; size = d->hardwareIdsBytes; type = REG_MULTI_SZ;
    } else if (property == SPDRP_INSTALL_STATE) {
        value = &d->status; size = sizeof d->status; type = REG_DWORD;
    } else {
        errno = ERROR_INVALID_DATA;
        return FALSE;
    }
    if (requiredSize) *requiredSize = size;
    if (!buffer || bufferSize < size) { errno = ERROR_INSUFFICIENT_BUFFER; return FALSE; }
    memcpy(buffer, value, size);
    if (regDataType) *regDataType = type;
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* ------------------------------------------------------------------------------------------------------------
 * kernel32: power
 * ------------------------------------------------------------------------------------------------------------ */

typedef struct {
    uint8_t ACLineStatus;
    uint8_t BatteryFlag;
    uint8_t BatteryLifePercent;
    uint8_t SystemStatusFlag;
    DWORD BatteryLifeTime;
    DWORD BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* [Power] ACLineStatus (0 off, 1 on, 255 unknown), BatteryLifePercent (0-100, 255 = no battery); the other
 * fields, which nobody reads, are 0. */
EXPORT BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    machine_t m;
    const section_t *power;
    int err = machine_load(&m);

    if (err) { errno = err; return FALSE; }
    if (!status || !(power = machine_section(&m, "Power", 0))) {
        machine_free(&m);
        errno = status ? ERROR_NOT_SUPPORTED : ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    memset(status, 0, sizeof *status);
    status->ACLineStatus = (uint8_t)section_long(power, "ACLineStatus", 255);
    status->BatteryLifePercent = (uint8_t)section_long(power, "BatteryLifePercent", 255);
    machine_free(&m);
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* ------------------------------------------------------------------------------------------------------------
 * kernel32 / advapi32: processes and tokens (process handle = pid, token = uid)
 * ------------------------------------------------------------------------------------------------------------ */

#define STILL_ACTIVE 259
#define WAIT_OBJECT_0 0
#define WAIT_FAILED 0xFFFFFFFFu
#define SE_SHUTDOWN_PRIVILEGE 19
#define SE_PRIVILEGE_ENABLED 0x2
#define MAX_EXITED 256

typedef struct { pid_t pid; int32_t code; } exited_t;
static exited_t g_exited[MAX_EXITED];
static int g_exited_next;
static int g_shutdown_enabled;

static pid_t handle_pid(HANDLE h)
{
    return h == INVALID_HANDLE_VALUE ? getpid() : (pid_t)(intptr_t)h;
}

EXPORT HANDLE GetCurrentProcess(void)
{
    return INVALID_HANDLE_VALUE; /* the pseudo handle (-1) */
}

EXPORT HANDLE OpenProcess(DWORD desiredAccess, BOOL inheritHandle, DWORD processId)
{
    if (processId == 0 || (kill((pid_t)processId, 0) != 0 && errno != EPERM)) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    errno = ERROR_SUCCESS;
    return (HANDLE)(intptr_t)processId;
}

EXPORT BOOL CloseHandle(HANDLE handle)
{
    errno = ERROR_SUCCESS;
    return TRUE; /* pids and uids hold nothing to release */
}

/* The token of a process is the uid owning it. */
EXPORT BOOL OpenProcessToken(HANDLE process, DWORD desiredAccess, HANDLE *token)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", (int)handle_pid(process));
    if (!token || stat(path, &st) != 0) {
        errno = token ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    *token = (HANDLE)(intptr_t)st.st_uid;
    errno = ERROR_SUCCESS;
    return TRUE;
}

EXPORT BOOL LookupPrivilegeValueW(const WCHAR16 *systemName, const WCHAR16 *name, int64_t *luid)
{
    char *utf8 = utf16_to_utf8(name);
    int known = strcmp(utf8, "SeShutdownPrivilege") == 0;
    free(utf8);
    if (!known || !luid) { errno = ERROR_NO_SUCH_PRIVILEGE; return FALSE; }
    *luid = SE_SHUTDOWN_PRIVILEGE;
    errno = ERROR_SUCCESS;
    return TRUE;
}

typedef struct { uint32_t LowPart; int32_t HighPart; uint32_t Attributes; } LUID_AND_ATTRIBUTES;
typedef struct { uint32_t PrivilegeCount; LUID_AND_ATTRIBUTES Privileges[1]; } TOKEN_PRIVILEGES;

/* Only the shutdown privilege is tracked (ExitWindowsEx needs it enabled). */
EXPORT BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, const TOKEN_PRIVILEGES *newState, DWORD bufferLength,
                                  void *previousState, DWORD *returnLength)
{
    uint32_t i;
    pthread_mutex_lock(&g_lock);
    if (disableAll)
        g_shutdown_enabled = 0;
    for (i = 0; !disableAll && newState && i < newState->PrivilegeCount; i++)
        if (newState->Privileges[i].LowPart == SE_SHUTDOWN_PRIVILEGE && newState->Privileges[i].HighPart == 0)
            g_shutdown_enabled = (newState->Privileges[i].Attributes & SE_PRIVILEGE_ENABLED) != 0;
    pthread_mutex_unlock(&g_lock);
    errno = ERROR_SUCCESS;
    return TRUE;
}

typedef struct { uint32_t cb; WCHAR16 *lpReserved; WCHAR16 *lpDesktop; /* ... not read */ } STARTUPINFOW_PREFIX;
typedef struct { HANDLE hProcess; HANDLE hThread; DWORD dwProcessId; DWORD dwThreadId; } PROCESS_INFORMATION;

/* Splits a Windows command line (quotes group, \" is a quote) into argv. */
static char **split_command_line(const char *line, int *argc)
{
    char **argv = calloc(strlen(line) / 2 + 3, sizeof(char *));
    char *arg = malloc(strlen(line) + 1);
    int n = 0;
    const char *p = line;
    while (*p) {
        int quoted = 0;
        size_t len = 0;
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            if (*p == '\\' && p[1] == '"') { arg[len++] = '"'; p += 2; }
            else if (*p == '"') { quoted = !quoted; p++; }
            else arg[len++] = *p++;
        }
        arg[len] = '\0';
        argv[n++] = strdup(arg);
    }
    free(arg);
    argv[n] = NULL;
    *argc = n;
    return argv;
}

/* Starts the command line as the token's user (a managed .exe through mono). */
EXPORT BOOL CreateProcessAsUserW(HANDLE token, const WCHAR16 *applicationName, const WCHAR16 *commandLine, void *processAttributes,
                                 void *threadAttributes, BOOL inheritHandles, DWORD creationFlags, void *environment,
                                 const WCHAR16 *currentDirectory, const STARTUPINFOW_PREFIX *startupInfo, PROCESS_INFORMATION *pi)
{
    char *line = utf16_to_utf8(commandLine ? commandLine : applicationName);
    char *dir = currentDirectory ? utf16_to_utf8(currentDirectory) : NULL;
    int argc, i;
    char **argv = split_command_line(line, &argc);
    size_t len;
    pid_t pid;

    free(line);
    if (argc == 0 || !pi) {
        free(dir);
        free(argv);
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    len = strlen(argv[0]);
    if (len > 4 && strcasecmp(argv[0] + len - 4, ".exe") == 0) {
        memmove(argv + 1, argv, sizeof(char *) * (argc + 1));
        argv[0] = strdup("mono");
        argc++;
    }
    pid = fork();
    if (pid == 0) {
        uid_t uid = (uid_t)(intptr_t)token;
        if (uid != getuid()) {
            struct passwd *pw = getpwuid(uid);
            if (!pw || setgid(pw->pw_gid) != 0 || setuid(uid) != 0)
                _exit(126);
        }
        if (dir && chdir(dir) != 0)
            _exit(126);
        execvp(argv[0], argv);
        _exit(127);
    }
    for (i = 0; i < argc; i++) free(argv[i]);
    free(argv);
    free(dir);
    if (pid < 0) { errno = ERROR_NOT_SUPPORTED; return FALSE; }
    pi->hProcess = (HANDLE)(intptr_t)pid;
    pi->hThread = (HANDLE)(intptr_t)pid;
    pi->dwProcessId = (DWORD)pid;
    pi->dwThreadId = (DWORD)pid;
    errno = ERROR_SUCCESS;
    return TRUE;
}

static int exited_code(pid_t pid, int32_t *code)
{
    int i;
    for (i = 0; i < MAX_EXITED; i++)
        if (g_exited[i].pid == pid) { *code = g_exited[i].code; return 1; }
    return 0;
}

/* Reaps pid if it has ended (waiting when block is set); returns 1 when it has ended. */
static int reap(pid_t pid, int block)
{
    int status;
    int32_t code;
    pid_t r;
    if (exited_code(pid, &code))
        return 1;
    r = waitpid(pid, &status, block ? 0 : WNOHANG);
    if (r == pid) {
        pthread_mutex_lock(&g_lock);
        g_exited[g_exited_next].pid = pid;
        g_exited[g_exited_next].code = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
        g_exited_next = (g_exited_next + 1) % MAX_EXITED;
        pthread_mutex_unlock(&g_lock);
        return 1;
    }
    return r < 0 ? -1 : 0;
}

/* The caller waits with INFINITE only: this waits for the process to end, whatever milliseconds says. */
EXPORT DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    if (reap(handle_pid(handle), 1) < 0) { errno = ERROR_INVALID_HANDLE; return WAIT_FAILED; }
    errno = ERROR_SUCCESS;
    return WAIT_OBJECT_0;
}

EXPORT BOOL GetExitCodeProcess(HANDLE process, int32_t *exitCode)
{
    pid_t pid = handle_pid(process);
    int r = reap(pid, 0);
    if (!exitCode || r < 0) { errno = ERROR_INVALID_HANDLE; return FALSE; }
    if (r == 0 || !exited_code(pid, exitCode))
        *exitCode = STILL_ACTIVE;
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* ------------------------------------------------------------------------------------------------------------
 * kernel32 / wtsapi32: sessions ([Session] ActiveConsoleSession = number or none, User = login name)
 * ------------------------------------------------------------------------------------------------------------ */

#define NO_SESSION 0xFFFFFFFFu

static DWORD active_console_session(machine_t *m)
{
    const section_t *session = machine_section(m, "Session", 0);
    return (DWORD)section_long(session, "ActiveConsoleSession", -1);
}

EXPORT DWORD WTSGetActiveConsoleSessionId(void)
{
    machine_t m;
    DWORD id;
    if (machine_load(&m))
        return NO_SESSION;
    id = active_console_session(&m);
    machine_free(&m);
    return id;
}

EXPORT BOOL WTSQueryUserToken(DWORD sessionId, HANDLE *token)
{
    machine_t m;
    const char *user;
    struct passwd *pw;
    int err = machine_load(&m);
    if (err) { errno = err; return FALSE; }
    if (sessionId == NO_SESSION || sessionId != active_console_session(&m)) {
        machine_free(&m);
        errno = ERROR_FILE_NOT_FOUND;
        return FALSE;
    }
    user = section_get(machine_section(&m, "Session", 0), "User");
    pw = (user && *user) ? getpwnam(user) : NULL;
    machine_free(&m);
    if (!pw || !token) { errno = ERROR_NO_TOKEN; return FALSE; }
    *token = (HANDLE)(intptr_t)pw->pw_uid;
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* ------------------------------------------------------------------------------------------------------------
 * user32
 * ------------------------------------------------------------------------------------------------------------ */

#define EWX_REBOOT 0x2

/* Records the reboot request in the state file; this machine is never restarted. */
EXPORT BOOL ExitWindowsEx(DWORD flags, DWORD reason)
{
    char details[64];
    int err;
    if (!g_shutdown_enabled) { errno = ERROR_PRIVILEGE_NOT_HELD; return FALSE; }
    snprintf(details, sizeof details, "0x%x\t0x%x", flags, reason);
    err = state_append((flags & EWX_REBOOT) ? "REBOOT" : "SHUTDOWN", details);
    if (err) { errno = err; return FALSE; }
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* There are no windows on this machine. */
EXPORT void *SetParent(void *child, void *newParent)
{
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return NULL;
}

#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 0x1
#define DISPLAY_DEVICE_PRIMARY_DEVICE 0x4
#define DISPLAY_DEVICE_ACTIVE 0x1
#define DISPLAY_DEVICE_ATTACHED 0x2
#define DD_ANSI_SIZE (4 + 32 + 128 + 4 + 128 + 128)
#define DD_WIDE_SIZE (4 + 2 * (32 + 128) + 4 + 2 * (128 + 128))

/* Writes a string field of DISPLAY_DEVICE (ANSI or UTF-16 layout, told apart by cb); returns the next offset. */
static size_t dd_put(uint8_t *dd, size_t offset, int wide, size_t chars, const char *value)
{
    size_t n;
    if (wide) {
        WCHAR16 *w = (WCHAR16 *)(dd + offset);
        memset(w, 0, chars * 2);
        n = utf8_to_utf16(value, NULL);
        if (n < chars) utf8_to_utf16(value, w);
        return offset + chars * 2;
    }
    memset(dd + offset, 0, chars);
    strncpy((char *)dd + offset, value, chars - 1);
    return offset + chars;
}

/* Adapters: the [Win32_VideoController] sections (\\.\DISPLAY1, ...); monitors: the [Win32_DesktopMonitor]
 * sections, all on \\.\DISPLAY1. */
EXPORT BOOL EnumDisplayDevices(const char *device, DWORD devNum, uint8_t *dd, DWORD flags)
{
    machine_t m;
    const section_t *s;
    char name[64], key[160];
    const char *text, *id;
    uint32_t cb, state;
    int wide;
    size_t offset;

    if (!dd) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    memcpy(&cb, dd, 4);
    if (cb != DD_ANSI_SIZE && cb != DD_WIDE_SIZE) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    wide = cb == DD_WIDE_SIZE;
    if (machine_load(&m)) return FALSE;
    if (!device) {
        s = machine_section(&m, "Win32_VideoController", (int)devNum);
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%u", devNum + 1);
        state = DISPLAY_DEVICE_ATTACHED_TO_DESKTOP | (devNum == 0 ? DISPLAY_DEVICE_PRIMARY_DEVICE : 0);
        snprintf(key, sizeof key, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Video\\%04u", devNum);
    } else {
        s = strcmp(device, "\\\\.\\DISPLAY1") == 0 ? machine_section(&m, "Win32_DesktopMonitor", (int)devNum) : NULL;
        snprintf(name, sizeof name, "%s\\Monitor%u", device, devNum);
        state = section_long(s, "Availability", 0) == 3 ? DISPLAY_DEVICE_ACTIVE | DISPLAY_DEVICE_ATTACHED : 0;
        snprintf(key, sizeof key, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Class\\Monitor\\%04u", devNum);
    }
    if (!s) { machine_free(&m); return FALSE; }
    text = section_get(s, "Name");
    id = section_get(s, "PNPDeviceID");
    offset = dd_put(dd, 4, wide, 32, name);
    offset = dd_put(dd, offset, wide, 128, text ? text : "");
    memcpy(dd + offset, &state, 4);
    offset = dd_put(dd, offset + 4, wide, 128, id ? id : "");
    dd_put(dd, offset, wide, 128, key);
    machine_free(&m);
    return TRUE;
}

/* ------------------------------------------------------------------------------------------------------------
 * srclient: restore points, recorded in the state file ([SystemRestore] Enabled=0 turns them off)
 * ------------------------------------------------------------------------------------------------------------ */

#define BEGIN_SYSTEM_CHANGE 100
#define END_SYSTEM_CHANGE 101
#define CANCELLED_OPERATION 13

#pragma pack(push, 1)
typedef struct { int32_t dwEventType; int32_t dwRestorePtType; int64_t llSequenceNumber; WCHAR16 szDescription[256]; } RESTOREPOINTINFOW;
typedef struct { uint32_t nStatus; int64_t llSequenceNumber; } STATEMGRSTATUS;
#pragma pack(pop)

EXPORT BOOL SRSetRestorePointW(const RESTOREPOINTINFOW *info, STATEMGRSTATUS *status)
{
    machine_t m;
    int open, err;
    int64_t seq;
    char details[1200];

    if (!info || !status) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    status->llSequenceNumber = 0;
    if ((err = machine_load(&m)) != 0) { status->nStatus = (uint32_t)err; errno = err; return FALSE; }
    if (section_long(machine_section(&m, "SystemRestore", 0), "Enabled", 1) == 0) {
        machine_free(&m);
        status->nStatus = ERROR_SERVICE_DISABLED;
        errno = ERROR_SERVICE_DISABLED;
        return FALSE;
    }
    machine_free(&m);

    pthread_mutex_lock(&g_lock);
    if (info->dwEventType == BEGIN_SYSTEM_CHANGE) {
        WCHAR16 description[257];
        char *utf8;
        memcpy(description, info->szDescription, sizeof info->szDescription);
        description[256] = 0;
        utf8 = utf16_to_utf8(description);
        seq = restore_scan(-1, &open) + 1;
        snprintf(details, sizeof details, "%lld\t%d\t%s", (long long)seq, info->dwRestorePtType, utf8);
        free(utf8);
        err = state_append("RESTORE-BEGIN", details);
    } else if (info->dwEventType == END_SYSTEM_CHANGE) {
        seq = info->llSequenceNumber;
        restore_scan(seq, &open);
        if (!open) {
            err = ERROR_INVALID_DATA;
        } else {
            snprintf(details, sizeof details, "%lld", (long long)seq);
            err = state_append(info->dwRestorePtType == CANCELLED_OPERATION ? "RESTORE-CANCEL" : "RESTORE-END", details);
        }
    } else {
        seq = 0;
        err = ERROR_INVALID_PARAMETER;
    }
    pthread_mutex_unlock(&g_lock);

    status->nStatus = (uint32_t)err;
    status->llSequenceNumber = err ? 0 : seq;
    errno = err;
    return err ? FALSE : TRUE;
}

/* ------------------------------------------------------------------------------------------------------------
 * cdciapi: touch-controller SDK; the controller is the [TouchController] section (Vendor, Product, Revision,
 * ProjectName, and its EEPROM image as "EEPROM=<address>: <bytes>" lines in hex; bytes not given read 0xFF, as
 * erased). Without the section no controller is attached. Writes change the image of that connection only.
 * ------------------------------------------------------------------------------------------------------------ */

#define CDCI_SUCCESS 0
#define CDCI_ERROR_INVALID_HANDLE (-1)
#define CDCI_ERROR_INVALID_TYPE (-2)
#define CDCI_ERROR_NO_DEVICE (-3)
#define CDCI_ERROR_NOT_CONNECTED (-4)
#define CDCI_ERROR_INVALID_PARAMETER (-5)
#define CDCI_TYPE_GTHID 3
#define CDCI_EEPROM_SIZE 256

typedef struct {
    uint32_t magic; uint32_t type; int connected;
    uint32_t vendor, product, revision;
    char projectName[256];
    uint8_t eeprom[CDCI_EEPROM_SIZE];
} cdci_t;
#define CDCI_MAGIC 0x43444349u

static cdci_t *cdci(void *handle)
{
    cdci_t *c = handle;
    return (c && c->magic == CDCI_MAGIC) ? c : NULL;
}

EXPORT void *CDCI_Initialize(void)
{
    cdci_t *c = calloc(1, sizeof *c);
    if (c) c->magic = CDCI_MAGIC;
    return c;
}

EXPORT int32_t CDCI_Uninitialize(void *handle)
{
    cdci_t *c = cdci(handle);
    if (!c) return CDCI_ERROR_INVALID_HANDLE;
    c->magic = 0;
    free(c);
    return CDCI_SUCCESS;
}

EXPORT int32_t CDCI_CreateByCdciType(uint32_t type, void *handle)
{
    cdci_t *c = cdci(handle);
    if (!c) return CDCI_ERROR_INVALID_HANDLE;
    if (type != CDCI_TYPE_GTHID) return CDCI_ERROR_INVALID_TYPE;
    c->type = type;
    return CDCI_SUCCESS;
}

/* Connects to the described controller and reads its EEPROM image. */
EXPORT int32_t CDCI_Connect(void *handle)
{
    cdci_t *c = cdci(handle);
    machine_t m;
    const section_t *s;
    const char *name;
    int i;
    if (!c) return CDCI_ERROR_INVALID_HANDLE;
    if (c->type != CDCI_TYPE_GTHID) return CDCI_ERROR_INVALID_TYPE;
    if (machine_load(&m)) return CDCI_ERROR_NO_DEVICE;
    if (!(s = machine_section(&m, "TouchController", 0))) {
        machine_free(&m);
        return CDCI_ERROR_NO_DEVICE;
    }
    c->vendor = (uint32_t)section_long(s, "Vendor", 0);
    c->product = (uint32_t)section_long(s, "Product", 0);
    c->revision = (uint32_t)section_long(s, "Revision", 0);
    name = section_get(s, "ProjectName");
    snprintf(c->projectName, sizeof c->projectName, "%s", name ? name : "");
    memset(c->eeprom, 0xFF, sizeof c->eeprom);
    for (i = 0; i < s->nkv; i++) {
        char *p, *end;
        long address, value;
        if (strcasecmp(s->kv[i].key, "EEPROM") != 0)
            continue;
        address = strtol(s->kv[i].value, &p, 16);
        if (*p != ':')
            continue;
        for (p++; address < CDCI_EEPROM_SIZE; p = end) {
            value = strtol(p, &end, 16);
            if (end == p)
                break;
            c->eeprom[address++] = (uint8_t)value;
        }
    }
    machine_free(&m);
    c->connected = 1;
    return CDCI_SUCCESS;
}

/* Every device operation needs a connected controller. */
static int32_t cdci_device_op(void *handle)
{
    cdci_t *c = cdci(handle);
    if (!c) return CDCI_ERROR_INVALID_HANDLE;
    return c->connected ? CDCI_SUCCESS : CDCI_ERROR_NOT_CONNECTED;
}

EXPORT int32_t CDCI_PowerOff(void *handle, uint32_t port, uint32_t timeout)
{
    return cdci_device_op(handle);
}

EXPORT int32_t CDCI_ConfigHidOverI2C(void *handle, uint32_t port, uint32_t signalType, uint32_t hidDescriptorAddress, uint32_t interruptPin,
                                     uint32_t speedKhz, uint32_t i2cAddress, uint32_t timeout)
{
    return cdci_device_op(handle);
}

EXPORT int32_t CDCI_PowerOnVoltage(void *handle, uint32_t port, uint32_t vcc, uint32_t v3p3, uint32_t adapter, uint32_t timeout)
{
    return cdci_device_op(handle);
}

EXPORT int32_t CDCI_SetTargetOptionAsUInteger32(void *handle, uint32_t port, uint32_t option, uint32_t value, uint32_t timeout)
{
    return cdci_device_op(handle);
}

/* The EEPROM bytes reg .. reg + size - 1 of a connected controller, or NULL (*result says why). */
static uint8_t *cdci_eeprom(void *handle, uint16_t reg, uint8_t *buffer, uint32_t size, int32_t *result)
{
    *result = cdci_device_op(handle);
    if (*result == CDCI_SUCCESS && (!buffer || (uint32_t)reg + size > CDCI_EEPROM_SIZE))
        *result = CDCI_ERROR_INVALID_PARAMETER;
    return *result == CDCI_SUCCESS ? cdci(handle)->eeprom + reg : NULL;
}

EXPORT int32_t CDCI_WriteRegister8DataAddressMode(void *handle, uint32_t port, uint32_t bus, uint32_t target, uint16_t reg,
                                                  uint8_t *buffer, uint32_t size, uint32_t *sizeWritten, uint32_t timeout)
{
    int32_t result;
    uint8_t *eeprom = cdci_eeprom(handle, reg, buffer, size, &result);
    if (eeprom) memcpy(eeprom, buffer, size);
    if (sizeWritten) *sizeWritten = eeprom ? size : 0;
    return result;
}

EXPORT int32_t CDCI_ReadRegister8DataAddressMode(void *handle, uint32_t port, uint32_t bus, uint32_t target, uint16_t reg,
                                                 uint8_t *buffer, uint32_t size, uint32_t *sizeRead, uint32_t timeout)
{
    int32_t result;
    uint8_t *eeprom = cdci_eeprom(handle, reg, buffer, size, &result);
    if (eeprom) memcpy(buffer, eeprom, size);
    if (sizeRead) *sizeRead = eeprom ? size : 0;
    return result;
}

/* The controller's IDs and project name; the certificate fields are not described and are left as they are. */
EXPORT int32_t CDCI_GetControllerInfoHid(void *handle, uint16_t *certificateKey, uint32_t *length, uint32_t *payload,
                                         uint32_t *components, uint32_t *oemId, char *projectName, uint32_t *certType,
                                         uint32_t *certVersionFormat, uint32_t *vendor, uint32_t *product, uint32_t *revision)
{
    cdci_t *c = cdci(handle);
    int32_t result = cdci_device_op(handle);
    if (result != CDCI_SUCCESS) return result;
    if (projectName) strcpy(projectName, c->projectName);
    if (vendor) *vendor = c->vendor;
    if (product) *product = c->product;
    if (revision) *revision = c->revision;
    return CDCI_SUCCESS;
}
