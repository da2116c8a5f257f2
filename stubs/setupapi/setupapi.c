/* Stands in for Windows' setupapi.dll and newdev.dll (driver package staging and removal, device
 * enumeration and uninstall) for 001's csutil under Mono, mapped by the dllmap of csutil.exe.config.
 * State: $STANDIN_HOME/driverstore (default <temp>/standin/driverstore), shared with the Microsoft.Dism
 * stand-in:
 *   oemNN.inf                             a staged package, as %windir%\INF\oemNN.inf
 *   FileRepository/oemNN/<original>.inf   its store copy (the path DISM reports as OriginalFileName)
 *   devices.txt                           one device a line: <instance id>[<TAB><oemNN.inf in use>]
 * Staging and removal are appended to %SYSTEMROOT%\INF\setupapi.dev.log when that folder exists.
 * Errors go out as Win32 codes through errno, which Mono's SetLastError marshalling reads. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define SPAPI_E_INF_IN_USE_BY_DEVICES 0xE000023D
#define DIIRFLAG_FORCE_INF 2
#define DIURFLAG_NO_REMOVE_INF 1
#define SUOI_FORCEDELETE 1
#define MAXDEV 256

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { int count; char ids[MAXDEV][700]; } DEVINFO_SET;
typedef struct { char id[700]; char drv[64]; } DEVICE;

static int fail(unsigned code) { errno = (int)code; return 0; }
static int ok(void) { errno = 0; return 1; }

/* A copy of a Windows-style path with backslashes turned into slashes. */
static void fixpath(char *dst, size_t n, const char *src)
{
    snprintf(dst, n, "%s", src);
    for (char *p = dst; *p; p++) if (*p == '\\') *p = '/';
}

static void store_path(char *buf, size_t n, const char *name)
{
    const char *home = getenv("STANDIN_HOME");
    char tmp[1024];
    if (!home || !*home) {
        snprintf(tmp, sizeof tmp, "%s/standin", getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp");
        home = tmp;
    }
    snprintf(buf, n, "%s/driverstore%s%s", home, name ? "/" : "", name ? name : "");
}

static char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    rewind(f);
    char *buf = malloc(*len + 1);
    *len = (long)fread(buf, 1, *len, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

static void write_file(const char *path, const char *data, long len)
{
    FILE *f = fopen(path, "wb");
    if (f) { fwrite(data, 1, len, f); fclose(f); }
}

static void dev_log(const char *what, const char *name)
{
    char root[1024], path[1100];
    if (!getenv("SYSTEMROOT")) return;
    fixpath(root, sizeof root, getenv("SYSTEMROOT"));
    snprintf(path, sizeof path, "%s/INF/setupapi.dev.log", root);
    FILE *f = fopen(path, "a");
    if (!f) return;
    time_t t = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y/%m/%d %H:%M:%S", localtime(&t));
    fprintf(f, ">>>  [%s - %s]\n>>>  Section start %s\n<<<  Section end %s\n<<<  [Exit status: SUCCESS]\n\n",
            what, name, stamp, stamp);
    fclose(f);
}

/* Number of a store entry "oemNN.inf", or -1. */
static int oem_number(const char *name)
{
    int n, used = 0;
    if (sscanf(name, "oem%d.inf%n", &n, &used) == 1 && used == (int)strlen(name)) return n;
    return -1;
}

static int load_devices(DEVICE *devs)
{
    char path[1100], line[700];
    int count = 0;
    store_path(path, sizeof path, "devices.txt");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (count < MAXDEV && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        char *tab = strchr(line, '\t');
        if (tab) *tab++ = 0;
        snprintf(devs[count].id, sizeof devs[count].id, "%s", line);
        snprintf(devs[count].drv, sizeof devs[count].drv, "%s", tab ? tab : "");
        count++;
    }
    fclose(f);
    return count;
}

static void save_devices(DEVICE *devs, int count)
{
    char path[1100];
    store_path(path, sizeof path, "devices.txt");
    FILE *f = fopen(path, "w");
    if (!f) return;
    for (int i = 0; i < count; i++)
        if (devs[i].id[0]) fprintf(f, *devs[i].drv ? "%s\t%s\n" : "%s\n", devs[i].id, devs[i].drv);
    fclose(f);
}

static int devices_using(DEVICE *devs, int count, const char *published)
{
    int used = 0;
    for (int i = 0; i < count; i++) if (strcasecmp(devs[i].drv, published) == 0) used++;
    return used;
}

/* Copies the INF in as the next oemNN.inf (or finds the identical one already staged). */
static int stage(const char *source, char *published, size_t n)
{
    char src[1024], path[1100], dir[1100];
    long len, olen;
    int max = -1;
    fixpath(src, sizeof src, source);
    char *data = read_file(src, &len);
    if (!data) return fail(ERROR_FILE_NOT_FOUND);
    store_path(path, sizeof path, NULL);
    mkdir(path, 0777);
    DIR *d = opendir(path);
    struct dirent *e;
    *published = 0;
    while (d && (e = readdir(d))) {
        int num = oem_number(e->d_name);
        if (num < 0) continue;
        if (num > max) max = num;
        store_path(path, sizeof path, e->d_name);
        char *other = read_file(path, &olen);
        if (other && olen == len && memcmp(other, data, len) == 0) snprintf(published, n, "%s", e->d_name);
        free(other);
    }
    if (d) closedir(d);
    if (!*published) {
        const char *base = strrchr(src, '/') ? strrchr(src, '/') + 1 : src;
        snprintf(published, n, "oem%d.inf", max + 1);
        store_path(path, sizeof path, published);
        write_file(path, data, len);
        store_path(dir, sizeof dir, "FileRepository");
        mkdir(dir, 0777);
        snprintf(dir + strlen(dir), sizeof dir - strlen(dir), "/oem%d", max + 1);
        mkdir(dir, 0777);
        snprintf(path, sizeof path, "%s/%s", dir, base);
        write_file(path, data, len);
        dev_log("Setup Import Driver Package", src);
    }
    free(data);
    return ok();
}

/* Removes oemNN.inf and its store copy. */
static void remove_package(const char *published)
{
    char path[1100], dir[1100];
    store_path(path, sizeof path, published);
    unlink(path);
    store_path(dir, sizeof dir, "FileRepository/");
    snprintf(dir + strlen(dir), sizeof dir - strlen(dir), "%.*s", (int)(strlen(published) - 4), published);
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        unlink(path);
    }
    if (d) closedir(d);
    rmdir(dir);
    dev_log("Delete Driver Package", published);
}

/* DriverVer = mm/dd/yyyy,a.b.c.d of an INF text, compared part by part. */
static void driver_version(const char *text, long v[4])
{
    const char *p = text ? strcasestr(text, "DriverVer") : NULL;
    v[0] = v[1] = v[2] = v[3] = 0;
    if (p && (p = strchr(p, ',')) != NULL) sscanf(p + 1, " %ld.%ld.%ld.%ld", &v[0], &v[1], &v[2], &v[3]);
}

static int version_compare(const long a[4], const long b[4])
{
    for (int i = 0; i < 4; i++) if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
    return 0;
}

int SetupCopyOEMInf(const char *SourceInfFileName, const char *OEMSourceMediaLocation, unsigned OEMSourceMediaType,
                    unsigned CopyStyle, char *DestinationInfFileName, unsigned DestinationInfFileNameSize,
                    unsigned *RequiredSize, void *DestinationInfFileNameComponent)
{
    char published[64], path[1100];
    if (!stage(SourceInfFileName, published, sizeof published)) return 0;
    store_path(path, sizeof path, published);
    if (RequiredSize) *RequiredSize = (unsigned)strlen(path) + 1;
    if (DestinationInfFileName) {
        if (DestinationInfFileNameSize < strlen(path) + 1) return fail(ERROR_INSUFFICIENT_BUFFER);
        strcpy(DestinationInfFileName, path);
    }
    return ok();
}

/* Stages the package and installs it on every listed device whose hardware ID (the instance ID
 * without its last part) the INF names, unless the device's driver is as new and no force is given. */
int DiInstallDriver(void *hwndParent, const char *FullInfPath, unsigned Flags, int *NeedReboot)
{
    char published[64], path[1100];
    DEVICE *devs = calloc(MAXDEV, sizeof(DEVICE));
    long len, newer[4], current[4];
    int matched = 0, installed = 0;
    if (NeedReboot) *NeedReboot = 0;
    if (!stage(FullInfPath, published, sizeof published)) { free(devs); return 0; }
    store_path(path, sizeof path, published);
    char *inf = read_file(path, &len);
    driver_version(inf, newer);
    int count = load_devices(devs);
    for (int i = 0; i < count; i++) {
        char hwid[700];
        snprintf(hwid, sizeof hwid, "%s", devs[i].id);
        if (strrchr(hwid, '\\')) *strrchr(hwid, '\\') = 0;
        if (!strcasestr(inf, hwid)) continue;
        matched++;
        if (*devs[i].drv && !(Flags & DIIRFLAG_FORCE_INF)) {
            store_path(path, sizeof path, devs[i].drv);
            char *old = read_file(path, &len);
            driver_version(old, current);
            free(old);
            if (version_compare(newer, current) <= 0) continue;
        }
        snprintf(devs[i].drv, sizeof devs[i].drv, "%s", published);
        installed++;
    }
    save_devices(devs, count);
    free(inf);
    free(devs);
    if (matched && !installed) return fail(ERROR_NO_MORE_ITEMS);
    if (installed) dev_log("Device Install", published);
    return ok();
}

/* Takes the store package (by its store copy or oemNN.inf path) off the devices using it and,
 * without DIURFLAG_NO_REMOVE_INF, out of the store. */
int DiUninstallDriver(void *hwndParent, const char *InfPath, unsigned Flags, int *NeedReboot)
{
    char path[1100], dir[1100], given[1024];
    struct stat want, st;
    char published[64] = "";
    if (NeedReboot) *NeedReboot = 0;
    fixpath(given, sizeof given, InfPath);
    if (stat(given, &want) != 0) return fail(ERROR_NOT_FOUND);
    store_path(dir, sizeof dir, NULL);
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d)) && !*published) {
        if (oem_number(e->d_name) < 0) continue;
        const char *base = strrchr(given, '/') ? strrchr(given, '/') + 1 : given;
        store_path(path, sizeof path, e->d_name);
        if (stat(path, &st) == 0 && st.st_ino == want.st_ino && st.st_dev == want.st_dev)
            snprintf(published, sizeof published, "%s", e->d_name);
        store_path(path, sizeof path, "FileRepository/");
        snprintf(path + strlen(path), sizeof path - strlen(path), "%.*s/%s", (int)(strlen(e->d_name) - 4), e->d_name, base);
        if (stat(path, &st) == 0 && st.st_ino == want.st_ino && st.st_dev == want.st_dev)
            snprintf(published, sizeof published, "%s", e->d_name);
    }
    if (d) closedir(d);
    if (!*published) return fail(ERROR_NOT_FOUND);
    DEVICE *devs = calloc(MAXDEV, sizeof(DEVICE));
    int count = load_devices(devs);
    /* A device that loses its driver is restarted, which here asks for a reboot. */
    if (NeedReboot) *NeedReboot = devices_using(devs, count, published) > 0;
    for (int i = 0; i < count; i++) if (strcasecmp(devs[i].drv, published) == 0) devs[i].drv[0] = 0;
    save_devices(devs, count);
    free(devs);
    if (!(Flags & DIURFLAG_NO_REMOVE_INF)) remove_package(published);
    return ok();
}

/* Deletes oemNN.inf from the store; one still used by a device only with SUOI_FORCEDELETE. */
int SetupUninstallOEMInf(const char *InfFileName, unsigned Flags, void *Reserved)
{
    char name[1024], path[1100];
    fixpath(name, sizeof name, InfFileName);
    const char *published = strrchr(name, '/') ? strrchr(name, '/') + 1 : name;
    store_path(path, sizeof path, published);
    if (oem_number(published) < 0 || access(path, F_OK) != 0) return fail(ERROR_FILE_NOT_FOUND);
    DEVICE *devs = calloc(MAXDEV, sizeof(DEVICE));
    int count = load_devices(devs);
    if (devices_using(devs, count, published) && !(Flags & SUOI_FORCEDELETE)) {
        free(devs);
        return fail(SPAPI_E_INF_IN_USE_BY_DEVICES);
    }
    for (int i = 0; i < count; i++) if (strcasecmp(devs[i].drv, published) == 0) devs[i].drv[0] = 0;
    save_devices(devs, count);
    free(devs);
    remove_package(published);
    return ok();
}

/* The listed devices under the enumerator (all of them without one), as a snapshot. */
void *SetupDiGetClassDevs(const void *ClassGuid, const char *Enumerator, void *hwndParent, unsigned Flags)
{
    DEVICE *devs = calloc(MAXDEV, sizeof(DEVICE));
    DEVINFO_SET *set = calloc(1, sizeof(DEVINFO_SET));
    int count = load_devices(devs);
    size_t n = Enumerator ? strlen(Enumerator) : 0;
    for (int i = 0; i < count; i++)
        if (!Enumerator || (strncasecmp(devs[i].id, Enumerator, n) == 0 && devs[i].id[n] == '\\'))
            snprintf(set->ids[set->count++], sizeof set->ids[0], "%s", devs[i].id);
    free(devs);
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(void *DeviceInfoSet, unsigned MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    DEVINFO_SET *set = DeviceInfoSet;
    if (DeviceInfoData->cbSize != sizeof(SP_DEVINFO_DATA)) return fail(ERROR_INVALID_USER_BUFFER);
    if ((int)MemberIndex >= set->count) return fail(ERROR_NO_MORE_ITEMS);
    memset(DeviceInfoData->ClassGuid, 0, sizeof DeviceInfoData->ClassGuid);
    DeviceInfoData->DevInst = MemberIndex + 1;
    return ok();
}

int SetupDiDestroyDeviceInfoList(void *DeviceInfoSet)
{
    free(DeviceInfoSet);
    return ok();
}

/* Removes the device from the device list. */
int DiUninstallDevice(void *hwndParent, void *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, unsigned Flags,
                      int *NeedReboot)
{
    DEVINFO_SET *set = DeviceInfoSet;
    int removed = 0;
    if (NeedReboot) *NeedReboot = 0;
    if (DeviceInfoData->DevInst < 1 || (int)DeviceInfoData->DevInst > set->count)
        return fail(ERROR_INVALID_HANDLE);
    DEVICE *devs = calloc(MAXDEV, sizeof(DEVICE));
    int count = load_devices(devs);
    for (int i = 0; i < count; i++)
        if (strcasecmp(devs[i].id, set->ids[DeviceInfoData->DevInst - 1]) == 0) { devs[i].id[0] = 0; removed++; }
    save_devices(devs, count);
    free(devs);
    if (!removed) return fail(ERROR_NO_SUCH_DEVINST);
    dev_log("Device Uninstall", set->ids[DeviceInfoData->DevInst - 1]);
    return ok();
}
