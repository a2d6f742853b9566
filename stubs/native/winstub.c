/* Stand-in for the Windows DLLs HkeyTray P/Invokes (user32, kernel32, DataAddress, GetProductdll,
 * powerlife, audio10ec, AudioControlDLL, wlanapi, setupapi and NVGPU_DLL), used only when it runs
 * under Mono on Linux: HkeyTray.exe.config maps those DLL names to this library. Each call that
 * does something prints one line through stub_print; polled look-ups print nothing.
 * Strings: CharSet.Auto/Ansi arrive as UTF-8, CharSet.Unicode as UTF-16. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- printing ---- */

void stub_print(const char *line)
{
    pthread_mutex_lock(&lock);
    printf("%s\n", line);
    fflush(stdout);
    const char *log = getenv("STUBS_LOG");
    FILE *f = log && *log ? fopen(log, "a") : NULL;
    if (f) {
        fprintf(f, "%s\n", line);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

static void say(const char *fmt, ...)
{
    char buf[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    stub_print(buf);
}

static int env_int(const char *name, int def)
{
    const char *v = getenv(name);
    return v && *v ? (int)strtol(v, NULL, 0) : def;
}

/* UTF-16 (NUL-terminated) to a malloc'd UTF-8 string; NULL stays NULL. */
static char *from_w(const wchar16 *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* UTF-8 to UTF-16 into out (room for max units plus NUL); returns the units written. */
static int to_w(const char *s, wchar16 *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < max) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max) break;
            c -= 0x10000;
            out[n++] = 0xD800 + (c >> 10);
            out[n++] = 0xDC00 + (c & 0x3FF);
        } else
            out[n++] = c;
    }
    out[n] = 0;
    return n;
}

/* ---- DataAddress.dll: 32-bit handles for pointers the code keeps in uints ---- */

#define HANDLES 1024
#define HANDLE_BASE 0x10000u
static void *handles[HANDLES];
static unsigned next_handle;

uint32_t DataAddress(void *p)
{
    pthread_mutex_lock(&lock);
    unsigned i;
    for (i = 0; i < HANDLES && handles[i] != p; i++) {}
    if (i == HANDLES) {
        i = next_handle;
        next_handle = (next_handle + 1) % HANDLES;
        handles[i] = p;
    }
    pthread_mutex_unlock(&lock);
    return HANDLE_BASE + i;
}

static void *resolve(uint32_t h)
{
    return h >= HANDLE_BASE && h < HANDLE_BASE + HANDLES ? handles[h - HANDLE_BASE] : NULL;
}

/* ---- user32 ---- */

#define MAX_NAMES 256
static char *messages[MAX_NAMES];
static int message_count;

int RegisterWindowMessage(const char *name)
{
    if (!name) return 0;
    pthread_mutex_lock(&lock);
    int i;
    for (i = 0; i < message_count && strcasecmp(messages[i], name); i++) {}  /* case-insensitive, as Windows */
    if (i == message_count && i < MAX_NAMES) messages[message_count++] = strdup(name);
    pthread_mutex_unlock(&lock);
    return i < MAX_NAMES ? 0xC000 + i : 0;
}

/* Whether a process of this name (the program stand-in's) runs; zombies do not count. */
static int program_runs(const char *name)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    int found = 0;
    while (d && !found && (e = readdir(d))) {
        char path[300], comm[64], state;
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        found = fscanf(f, "%*d (%63[^)]) %c", comm, &state) == 2 && !strcmp(comm, name) && state != 'Z';
        fclose(f);
    }
    if (d) closedir(d);
    return found;
}

/* The windows there are: the control center's ("ControlCenter") while cc.exe runs, and the taskbar. */
intptr_t FindWindow(const char *cls, const char *title)
{
    if (title && !strcmp(title, "ControlCenter") && program_runs("cc.exe")) return 0x20000;
    if (cls && !strcmp(cls, "Shell_TrayWnd")) return 0x20002;
    return 0;
}

typedef struct { int32_t dwData; int32_t cbData; uint32_t lpData; } COPYDATASTRUCT;

/* Also bound with a ref COPYDATASTRUCT lParam (msg 74); other messages carry plain ints. */
intptr_t SendMessage(int hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    if (msg == 74 && lParam) {
        const COPYDATASTRUCT *cds = (const COPYDATASTRUCT *)lParam;
        const unsigned char *data = resolve(cds->lpData);
        int n = data && cds->cbData > 0 ? cds->cbData : 0;
        char *line = malloc(128 + 3 * (size_t)n), *p;
        p = line + sprintf(line, "user32: WM_COPYDATA hwnd=%d wParam=%d dwData=%d bytes=", hwnd, (int)wParam, cds->dwData);
        for (int i = 0; i < n; i++) p += sprintf(p, i ? " %02X" : "%02X", data[i]);
        stub_print(line);
        free(line);
    } else
        say("user32: SendMessage(%d, %d, %d, %d)", hwnd, msg, (int)wParam, (int)lParam);
    return 1;
}

int PostMessage(int hwnd, int msg, int wParam, int lParam)
{
    say("user32: PostMessage(%d, %d, %d, %d)", hwnd, msg, wParam, lParam);
    return 1;
}

int64_t SetForegroundWindow(intptr_t hwnd)
{
    say("user32: SetForegroundWindow(%ld)", (long)hwnd);
    return 1;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    say("user32: keybd_event(%u, %u, %u, %lu)", vk, scan, flags, (unsigned long)extra);
}

/* The one display mode, read and written through DEVMODEA (wingdi.h layout, 156 bytes). */
static int disp_width = 1920, disp_height = 1080, disp_orientation = 0;
#define DM_I32(dm, off) (*(int32_t *)((char *)(dm) + (off)))

int EnumDisplaySettingsA(const char *device, int modeNum, void *dm)
{
    (void)device;
    int ok = dm && (modeNum == -1 || modeNum == -2 || modeNum == 0);  /* current, registry, mode 0 */
    if (ok) {
        DM_I32(dm, 40) = 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x400000;  /* the fields below */
        DM_I32(dm, 52) = disp_orientation;
        DM_I32(dm, 104) = 32;
        DM_I32(dm, 108) = disp_width;
        DM_I32(dm, 112) = disp_height;
        DM_I32(dm, 120) = 60;
        say("user32: EnumDisplaySettings(%d) -> %d, %d, %d, 32, 60", modeNum, disp_width, disp_height, disp_orientation);
    } else
        say("user32: EnumDisplaySettings(%d) -> 0", modeNum);
    return ok;
}

int ChangeDisplaySettingsA(void *dm, int flags)
{
    (void)flags;
    if (dm) {
        disp_orientation = DM_I32(dm, 52);
        disp_width = DM_I32(dm, 108);
        disp_height = DM_I32(dm, 112);
    }
    say("user32: ChangeDisplaySettings(%d, %d, %d)", disp_width, disp_height, disp_orientation);
    return 0;  /* DISP_CHANGE_SUCCESSFUL */
}

/* ---- kernel32 ---- */

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Reads [section] key=value from the INI file; section and key compare case-insensitively. */
static char *ini_lookup(const char *path, const char *section, const char *key)
{
    char file[4096], line[4096], *found = NULL;
    snprintf(file, sizeof file, "%s", path);
    for (char *p = file; *p; p++)
        if (*p == '\\') *p = '/';
    FILE *f = fopen(file, "r");
    if (!f) return NULL;
    int in_section = 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = line;
        if (!strncmp(s, "\xEF\xBB\xBF", 3)) s += 3;  /* UTF-8 byte order mark */
        s = trim(s);
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end) *end = 0;
            in_section = !strcasecmp(trim(s + 1), section);
        } else if (in_section && *s != ';' && strchr(s, '=')) {
            char *eq = strchr(s, '=');
            *eq = 0;
            if (!strcasecmp(trim(s), key)) {
                char *v = trim(eq + 1);
                size_t n = strlen(v);
                if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) {  /* quotes dropped */
                    v[n - 1] = 0;
                    v++;
                }
                found = strdup(v);
            }
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                            wchar16 *buffer, int size, const wchar16 *path)
{
    char *s = from_w(section), *k = from_w(key), *d = from_w(def), *p = from_w(path);
    char *v = s && k && p ? ini_lookup(p, s, k) : NULL;
    const char *result = v ? v : d ? d : "";
    int n = buffer && size > 0 ? to_w(result, buffer, size - 1) : 0;
    char *got = buffer && size > 0 ? from_w(buffer) : NULL;  /* what the caller gets */
    say("kernel32: GetPrivateProfileString(%s, %s, %s, %d, %s) -> %s", s ? s : "null", k ? k : "null",
        d ? d : "null", size, p ? p : "null", got ? got : "");
    free(s); free(k); free(d); free(p); free(v); free(got);
    return n;
}

/* Only "NVGPU_DLL.dll" exists: its exports (below) live in this library, opened again by path. */
void *LoadLibrary(const char *name)
{
    const char *base = name ? name : "";
    for (const char *p = base; *p; p++)
        if (*p == '/' || *p == '\\') base = p + 1;
    if (strcasecmp(base, "NVGPU_DLL.dll") && strcasecmp(base, "NVGPU_DLL")) {
        errno = 126;  /* ERROR_MOD_NOT_FOUND */
        return NULL;
    }
    Dl_info info;
    if (!dladdr((void *)LoadLibrary, &info)) return NULL;
    return dlopen(info.dli_fname, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

/* src is a DataAddress handle, not a pointer; an unknown handle copies nothing. */
int RtlMoveMemory(void *dst, uint32_t src, uint32_t count)
{
    void *from = resolve(src);
    if (!from || !dst) return 0;
    memmove(dst, from, count);
    return 1;
}

static int fs_redirection = 1;

int Wow64EnableWow64FsRedirection(int enable)
{
    fs_redirection = enable != 0;
    say("kernel32: Wow64EnableWow64FsRedirection(%d)", fs_redirection);
    return 1;
}

int Beep(int freq, int duration)
{
    say("kernel32: Beep(%d, %d)", freq, duration);
    return 1;
}

/* ---- GetProductdll.dll ---- */

int GetProductID_PCI(void)
{
    int id = env_int("STUB_PRODUCT_ID", 0);
    say("getproductdll: GetProductID_PCI() -> %d", id);
    return id;
}

int GetDocking(void) { return env_int("STUB_DOCKING", 0); }  /* polled by a timer: silent */

/* ---- powerlife.dll (the ordinal entry points are named through dllentry) ---- */

static int power_plan = 2;

uint8_t GetActivePowerPlan(void)  /* #21 */
{
    say("powerlife: GetActivePowerPlan() -> %d", power_plan);
    return (uint8_t)power_plan;
}

void SetActivePowerPlan(int plan)  /* #22 */
{
    power_plan = plan;
    say("powerlife: SetActivePowerPlan(%d)", plan);
}

typedef struct {
    int32_t AcOnLine, BatteryPresent, Charging, Discharging, MaxCapacity, RemainingCapacity;
} NtPowerInformation;

NtPowerInformation GetNtPowerInformation(void)  /* #25 */
{
    int ac = env_int("STUB_AC", 1) != 0;
    NtPowerInformation r = { ac, 1, ac, !ac, 62000, 49600 };
    say("powerlife: GetNtPowerInformation() -> %d, %d, %d, %d, %d, %d", r.AcOnLine, r.BatteryPresent,
        r.Charging, r.Discharging, r.MaxCapacity, r.RemainingCapacity);
    return r;
}

uint8_t GetLIDACTIONAC(uint8_t plan)  /* #29; 1 sleep, 2 hibernate, 3 shut down */
{
    int a = env_int("STUB_LIDACTIONAC", 3);
    say("powerlife: GetLIDACTIONAC(%d) -> %d", plan, a);
    return (uint8_t)a;
}

uint8_t GetLIDACTIONDC(uint8_t plan)  /* #30 */
{
    int a = env_int("STUB_LIDACTIONDC", 3);
    say("powerlife: GetLIDACTIONDC(%d) -> %d", plan, a);
    return (uint8_t)a;
}

void MySystemShutDown(int how) { say("powerlife: MySystemShutDown(%d)", how); }  /* #31: never shuts down */

uint8_t ReloadActivePowerPlan(void)  /* #38 */
{
    say("powerlife: ReloadActivePowerPlan()");
    return 1;
}

uint8_t SetUSB(int a)  /* #41 */
{
    say("powerlife: SetUSB(%d)", a);
    return 1;
}

int x72Special(void)
{
    say("powerlife: x72Special()");
    return 1;
}

int P270_ASPM_Fix(void)
{
    say("powerlife: P270_ASPM_Fix()");
    return 1;
}

/* ---- audio10ec.dll, AudioControlDLL.dll ---- */

int pc_beep_Mute(int mute)
{
    say("audio10ec: pc_beep_Mute(%d)", mute != 0);
    return 1;
}

int OpenAdu(void)
{
    say("audiocontroldll: OpenAdu()");
    return 1;
}

void CloseAdu(void)
{
    say("audiocontroldll: CloseAdu()");
}

int SetMute(int state)
{
    say("audiocontroldll: SetMute(%d)", state);
    return 1;
}

/* ---- wlanapi.dll ---- */

typedef struct {
    uint8_t guid[16];
    wchar16 description[256];
    int32_t state;  /* 1 = wlan_interface_state_connected */
} WLAN_INTERFACE_INFO;  /* 532 bytes */

typedef struct {
    uint32_t dwNumberOfItems, dwIndex;
    WLAN_INTERFACE_INFO items[];
} WLAN_INTERFACE_INFO_LIST;

static int wlan_handles;  /* open client handles */

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle)
{
    (void)reserved;
    if (!negotiated || !handle) return 87;  /* ERROR_INVALID_PARAMETER */
    *negotiated = version >= 2 ? 2 : 1;
    pthread_mutex_lock(&lock);
    *handle = (void *)(intptr_t)(0x40000 + ++wlan_handles);
    pthread_mutex_unlock(&lock);
    say("wlanapi: WlanOpenHandle(%u)", version);
    return 0;
}

uint32_t WlanEnumInterfaces(void *handle, void *reserved, WLAN_INTERFACE_INFO_LIST **list)
{
    (void)reserved;
    if (!handle || !list) return 87;
    int n = env_int("STUB_WLAN_COUNT", 1);
    if (n < 0) n = 0;
    WLAN_INTERFACE_INFO_LIST *l = calloc(1, sizeof *l + n * sizeof(WLAN_INTERFACE_INFO));
    l->dwNumberOfItems = n;
    for (int i = 0; i < n; i++) {
        l->items[i].guid[0] = i + 1;
        to_w("Intel(R) Wi-Fi 6 AX200 160MHz", l->items[i].description, 255);
        l->items[i].state = 1;
    }
    *list = l;
    say("wlanapi: WlanEnumInterfaces() -> %d", n);
    return 0;
}

void WlanFreeMemory(void *p)
{
    free(p);
}

uint32_t WlanCloseHandle(void *handle, void *reserved)
{
    (void)reserved;
    if (!handle) return 6;  /* ERROR_INVALID_HANDLE */
    pthread_mutex_lock(&lock);
    wlan_handles--;
    pthread_mutex_unlock(&lock);
    say("wlanapi: WlanCloseHandle()");
    return 0;
}

/* ---- setupapi.dll: two audio-class devices, the first without a hardware ID (devInst 2), then
   one HD audio device (devInst 1). SetLastError=true reads errno, so each call sets it
   last (after printing, which may touch errno). ---- */

typedef struct { uint32_t cbSize; uint8_t classGuid[16]; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;

/* {4d36e96c-e325-11ce-bfc1-08002be10318} in its in-memory (little-endian Data1..3) order */
static const uint8_t media_class[16] = { 0x6c, 0xe9, 0x36, 0x4d, 0x25, 0xe3, 0xce, 0x11,
                                         0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 };
static int device_lists;  /* open device-info sets */

void *SetupDiGetClassDevsW(const void *classGuid, const wchar16 *enumerator, void *parent, uint32_t flags)
{
    (void)classGuid; (void)enumerator; (void)parent;
    pthread_mutex_lock(&lock);
    void *h = (void *)(intptr_t)(0x50000 + ++device_lists);
    pthread_mutex_unlock(&lock);
    say("setupapi: SetupDiGetClassDevsW(%u)", flags);
    errno = 0;
    return h;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    int ok = set && data && index < 2;
    if (ok) {
        data->cbSize = sizeof *data;
        memcpy(data->classGuid, media_class, 16);
        data->devInst = index == 0 ? 2 : 1;
        data->reserved = NULL;
    }
    say("setupapi: SetupDiEnumDeviceInfo(%u) -> %d", index, ok);
    errno = ok ? 0 : 259;  /* ERROR_NO_MORE_ITEMS */
    return ok;
}

int SetupDiGetDeviceRegistryPropertyW(void *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *regType,
                                      uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    char id[128];
    wchar16 w[130];
    snprintf(id, sizeof id, "HDAUDIO\\FUNC_01&VEN_%s&DEV_0255&SUBSYS_00000000&REV_1000",
             getenv("STUB_AUDIO_VENDOR") && *getenv("STUB_AUDIO_VENDOR") ? getenv("STUB_AUDIO_VENDOR") : "10EC");
    int err = 0;
    if (!set || !data || property != 1 || data->devInst != 1) {  /* only SPDRP_HARDWAREID, of devInst 1 */
        err = 13;  /* ERROR_INVALID_DATA */
    } else {
        int n = to_w(id, w, 127);
        w[n + 1] = 0;  /* REG_MULTI_SZ: one string, then an empty one */
        uint32_t bytes = (n + 2) * 2;
        if (regType) *regType = 7;
        if (requiredSize) *requiredSize = bytes;
        if (!buffer || bufferSize < bytes) err = 122;  /* ERROR_INSUFFICIENT_BUFFER */
        else memcpy(buffer, w, bytes);
    }
    say("setupapi: SetupDiGetDeviceRegistryPropertyW(%u) -> %s", property, err ? "0" : id);
    errno = err;
    return !err;
}

int CM_Get_DevNode_Status(int *status, int *problem, uint32_t devInst, int flags)
{
    (void)flags;
    int cr = devInst == 1 ? 0 : 5;  /* CR_SUCCESS, else CR_INVALID_DEVNODE */
    if (!cr) {
        *status = 0x8 | 0x2;  /* DN_STARTED | DN_DRIVER_LOADED */
        *problem = 0;
    }
    say("setupapi: CM_Get_DevNode_Status(%u) -> %d", devInst, cr);
    errno = 0;
    return cr;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    pthread_mutex_lock(&lock);
    if (set) device_lists--;
    pthread_mutex_unlock(&lock);
    say("setupapi: SetupDiDestroyDeviceInfoList()");
    errno = set ? 0 : 6;  /* ERROR_INVALID_HANDLE */
    return set != NULL;
}

/* ---- NVGPU_DLL.dll, reached through LoadLibrary/GetProcAddress ---- */

static const wchar16 gpu_name[] = u"NVIDIA GeForce RTX 2070 with Max-Q Design";

int InitGPU_API(void) { say("nvgpu: InitGPU_API() -> 0"); return 0; }
int Get_GPU_TotalNumber(void) { say("nvgpu: Get_GPU_TotalNumber() -> 1"); return 1; }
const wchar16 *Get_GPU_name(void) { say("nvgpu: Get_GPU_name() -> NVIDIA GeForce RTX 2070 with Max-Q Design"); return gpu_name; }
int Get_GPU_Overclock_rangeMax(void) { say("nvgpu: Get_GPU_Overclock_rangeMax() -> 200"); return 200; }
int Get_GPU_Overclock_rangeMin(void) { say("nvgpu: Get_GPU_Overclock_rangeMin() -> -200"); return -200; }
int Get_Memory_range_max(void) { say("nvgpu: Get_Memory_range_max() -> 500"); return 500; }
int Get_Memory_range_min(void) { say("nvgpu: Get_Memory_range_min() -> -500"); return -500; }
int Get_NVDeviceID(int index) { say("nvgpu: Get_NVDeviceID(%d) -> 7961", index); return 7961; }
int Get_GPU_Base_Clock(void) { say("nvgpu: Get_GPU_Base_Clock() -> 1215"); return 1215; }
int Set_CoreOC(int index, int offset) { say("nvgpu: Set_CoreOC(%d, %d)", index, offset); return 0; }
int Set_MEMOC(int index, int offset) { say("nvgpu: Set_MEMOC(%d, %d)", index, offset); return 0; }
void Lock_Frequency(int index, int freqkHz) { say("nvgpu: Lock_Frequency(%d, %d)", index, freqkHz); }
