/*
 * user32.c - a STAND-IN for the Windows display API, not the real thing.
 *
 * Plays user32's EnumDisplaySettings(W) and ChangeDisplaySettingsEx(W) for one display, the
 * primary (device name NULL or \\.\DISPLAY1): a fixed list of modes, largest (native) first, and a
 * current mode with its orientation. Modes are reported in the current orientation, so a portrait
 * orientation (DMDO_90/DMDO_270) swaps width and height, as Windows does. Built into the stubs
 * library with devices.c; everything is in memory.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define ALIAS(x) __attribute__((alias(#x)))

/* DEVMODEW, display variant of the union. */
typedef struct {
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    uint32_t dmPanningWidth, dmPanningHeight;
} DEVMODEW;

_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW is 220 bytes");

#define DM_POSITION           0x00000020u
#define DM_DISPLAYORIENTATION 0x00000080u
#define DM_BITSPERPEL         0x00040000u
#define DM_PELSWIDTH          0x00080000u
#define DM_PELSHEIGHT         0x00100000u
#define DM_DISPLAYFREQUENCY   0x00400000u
#define CDS_TEST              0x00000002u
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE   (-2)
#define DISP_CHANGE_BADPARAM  (-5)

/* The display's modes in landscape, native first. */
static const uint32_t modes[][2] = { {3840, 2160}, {2560, 1440}, {1920, 1080}, {1280, 720} };
#define NMODES ((int)(sizeof modes / sizeof *modes))

static int cur_mode;          /* index into modes */
static uint32_t cur_orient;   /* DMDO_DEFAULT 0, DMDO_90 1, DMDO_180 2, DMDO_270 3 */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static int is_primary(const uint16_t *name)
{
    static const char primary[] = "\\\\.\\DISPLAY1";
    if (!name) return 1;
    for (int i = 0; ; i++) {
        if (name[i] != (uint16_t)primary[i]) return 0;
        if (!primary[i]) return 1;
    }
}

static void fill(DEVMODEW *dm, int mode, uint32_t orient)
{
    uint16_t size = dm->dmSize;
    memset(dm, 0, sizeof *dm);
    dm->dmSize = size;
    dm->dmSpecVersion = 0x0401;
    dm->dmFields = DM_POSITION | DM_DISPLAYORIENTATION | DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    dm->dmDisplayOrientation = orient;
    dm->dmBitsPerPel = 32;
    dm->dmDisplayFrequency = 60;
    dm->dmPelsWidth = modes[mode][orient & 1];
    dm->dmPelsHeight = modes[mode][!(orient & 1)];
}

/* iModeNum: a mode index, or ENUM_CURRENT_SETTINGS (-1) / ENUM_REGISTRY_SETTINGS (-2). */
EXPORT int EnumDisplaySettingsW(const uint16_t *name, uint32_t iModeNum, DEVMODEW *dm)
{
    int mode = (int)iModeNum;
    if (!dm || !is_primary(name)) return 0;
    pthread_mutex_lock(&mu);
    if (mode == -1 || mode == -2) mode = cur_mode;
    int ok = mode >= 0 && mode < NMODES;
    if (ok) fill(dm, mode, cur_orient);
    pthread_mutex_unlock(&mu);
    return ok;
}
EXPORT int EnumDisplaySettings(const uint16_t *, uint32_t, DEVMODEW *) ALIAS(EnumDisplaySettingsW);

/* Changes the primary display to the listed mode dm names; a NULL dm keeps the current mode. */
EXPORT int32_t ChangeDisplaySettingsExW(const uint16_t *name, DEVMODEW *dm, void *hwnd, uint32_t flags, void *lParam)
{
    (void)hwnd; (void)lParam;
    if (!is_primary(name)) return DISP_CHANGE_BADPARAM;
    if (!dm) return DISP_CHANGE_SUCCESSFUL;
    if (dm->dmSize != sizeof *dm) return DISP_CHANGE_BADPARAM;
    pthread_mutex_lock(&mu);
    uint32_t orient = (dm->dmFields & DM_DISPLAYORIENTATION) ? dm->dmDisplayOrientation : cur_orient;
    uint32_t w = (dm->dmFields & DM_PELSWIDTH) ? dm->dmPelsWidth : modes[cur_mode][cur_orient & 1];
    uint32_t h = (dm->dmFields & DM_PELSHEIGHT) ? dm->dmPelsHeight : modes[cur_mode][!(cur_orient & 1)];
    int32_t result = DISP_CHANGE_BADPARAM;
    if (orient <= 3) {
        result = DISP_CHANGE_BADMODE;
        for (int i = 0; i < NMODES; i++) {
            if (modes[i][orient & 1] == w && modes[i][!(orient & 1)] == h) {
                result = DISP_CHANGE_SUCCESSFUL;
                if (!(flags & CDS_TEST)) {
                    cur_mode = i;
                    cur_orient = orient;
                }
                break;
            }
        }
    }
    pthread_mutex_unlock(&mu);
    return result;
}
EXPORT int32_t ChangeDisplaySettingsEx(const uint16_t *, DEVMODEW *, void *, uint32_t, void *) ALIAS(ChangeDisplaySettingsExW);
