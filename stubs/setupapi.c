/* Stand-in for Windows' setupapi.dll and newdev.dll, with just the functions that
   DeviceInformationSet imports, on the Windows folder that $WINDIR names. */
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_SUCH_DEVINST 0xE000020B

typedef struct { int cbSize; unsigned char ClassGuid[16]; int DevInst; intptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { int cbSize, DriverType; intptr_t Reserved; char Description[256], MfgName[256], ProviderName[256]; int64_t DriverDate, DriverVersion; } SP_DRVINFO_DATA;
typedef struct { int count; SP_DRVINFO_DATA drivers[64]; } DEVICE_SET;

static char *windir(char *path, const char *format, ...)
{
    va_list args;
    int length = snprintf(path, 4096, "%s/", getenv("WINDIR"));
    va_start(args, format);
    vsnprintf(path + length, 4096 - length, format, args);
    va_end(args);
    return path;
}

static char *trim(char *s)
{
    s += strspn(s, " \t");
    for (char *e = s + strlen(s); e > s && strchr(" \t\r\n", e[-1]); )
        *--e = 0;
    return s;
}

/* Splits the line of devices.txt with the instance ID, or the line number when id is NULL. */
static int find_device(const char *id, int number, char field[4][256])
{
    char line[1024], path[4096];
    FILE *f = fopen(windir(path, "devices.txt"), "r");
    for (int i = 0; f && fgets(line, sizeof line, f); i++) {
        char *p = line;
        memset(field, 0, 4 * 256);
        for (int j = 0; j < 4 && p; j++)
            strncpy(field[j], trim(strsep(&p, "\t")), 255);
        if (id ? !strcasecmp(field[0], id) : i == number) {
            fclose(f);
            return i;
        }
    }
    if (f)
        fclose(f);
    return -1;
}

/* Reads the INF's next "key = value" line and tells its section; 0 at the end. */
static int next_entry(FILE *f, char *section, char *key, char *value)
{
    char line[1024], *s, *e;
    while (fgets(line, sizeof line, f)) {
        s = trim(line);
        if (*s == '[') {
            s[strcspn(s, "]")] = 0;
            strcpy(section, s + 1);
        } else if (*s != ';' && (e = strchr(s, '='))) {
            *e = 0;
            strcpy(key, trim(s));
            strcpy(value, trim(e + 1));
            return 1;
        }
    }
    return 0;
}

/* Gives s with a %string% taken from the INF's [Strings] and its quotes removed. */
static void expand(const char *inf, const char *s, char *out)
{
    char section[256] = "", key[1024], value[1024];
    size_t n = strlen(s);
    strncpy(out, s, 255);
    if (n > 1 && s[0] == '%' && s[n - 1] == '%') {
        FILE *f = fopen(inf, "r");
        while (next_entry(f, section, key, value))
            if (!strcasecmp(section, "Strings") && strlen(key) == n - 2 && !strncasecmp(key, s + 1, n - 2))
                strncpy(out, value, 255);
        fclose(f);
    }
    n = strlen(out);
    if (n > 1 && out[0] == '"' && out[n - 1] == '"') {
        memmove(out, out + 1, n - 2);
        out[n - 2] = 0;
    }
}

void *SetupDiCreateDeviceInfoList(void *classGuid, void *hwndParent)
{
    return calloc(1, sizeof(DEVICE_SET));
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    free(set);
    return 1;
}

int SetupDiOpenDeviceInfo(DEVICE_SET *set, const char *id, void *hwndParent, int flags, SP_DEVINFO_DATA *device)
{
    char field[4][256];
    if ((device->DevInst = find_device(id, 0, field)) < 0) {
        errno = ERROR_NO_SUCH_DEVINST;
        return 0;
    }
    return 1;
}

/* SPDRP_DEVICEDESC (0), SPDRP_HARDWAREID (1, a MULTI_SZ) and SPDRP_FRIENDLYNAME (12). */
int SetupDiGetDeviceRegistryProperty(DEVICE_SET *set, SP_DEVINFO_DATA *device, int property, int *type, char *buffer, int size, int *required)
{
    char field[4][256];
    int i = property == 0 ? 2 : property == 1 ? 1 : property == 12 ? 3 : 0;
    find_device(NULL, device->DevInst, field);
    if (!i || !field[i][0]) {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    strncpy(buffer, field[i], size - 2);
    return 1;
}

int SetupCopyOEMInf(const char *source, const char *location, int mediaType, int style, char *destination, int size, int *required, char **component)
{
    char path[4096], buffer[4096];
    size_t n;
    int i = 0;
    FILE *in = fopen(source, "rb"), *out;
    if (!in) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    mkdir(windir(path, "inf"), 0777);
    while ((out = fopen(windir(path, "inf/oem%d.inf", i), "r")))
        fclose(out), i++;
    out = fopen(path, "wb");
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(in);
    fclose(out);
    return 1;
}

int SetupUninstallOEMInf(const char *name, int flags, void *reserved)
{
    char path[4096];
    return remove(windir(path, "inf/%s", name)) == 0;
}

/* Lists the drivers of $WINDIR/inf/oemN.inf, in order of N, whose model lines name the device's
   hardware ID; Reserved holds N + 1. */
int SetupDiBuildDriverInfoList(DEVICE_SET *set, SP_DEVINFO_DATA *device, int type)
{
    char field[4][256], path[4096], section[256], key[1024], value[1024], provider[1024], manufacturer[1024], models[1024];
    find_device(NULL, device->DevInst, field);
    set->count = 0;
    for (int n = 0; n < 1000; n++) {
        FILE *f = fopen(windir(path, "inf/oem%d.inf", n), "r");
        if (!f)
            continue;
        section[0] = provider[0] = manufacturer[0] = models[0] = 0;
        while (next_entry(f, section, key, value)) {
            size_t m = strlen(models);
            if (!strcasecmp(section, "Version") && !strcasecmp(key, "Provider"))
                strcpy(provider, value);
            else if (!strcasecmp(section, "Manufacturer")) {
                strcpy(manufacturer, key);
                strcpy(models, trim(strtok(value, ",")));
            } else if (m && !strncasecmp(section, models, m) && (!section[m] || section[m] == '.') && set->count < 64) {
                strtok(value, ",");
                for (char *id; (id = strtok(NULL, ",")); )
                    if (!strcasecmp(trim(id), field[1])) {
                        SP_DRVINFO_DATA *driver = &set->drivers[set->count++];
                        driver->cbSize = sizeof *driver;
                        driver->DriverType = type;
                        driver->Reserved = n + 1;
                        expand(path, key, driver->Description);
                        expand(path, manufacturer, driver->MfgName);
                        expand(path, provider, driver->ProviderName);
                        break;
                    }
            }
        }
        fclose(f);
    }
    return 1;
}

int SetupDiEnumDriverInfo(DEVICE_SET *set, SP_DEVINFO_DATA *device, int type, int index, SP_DRVINFO_DATA *driver)
{
    if (index >= set->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    *driver = set->drivers[index];
    return 1;
}

/* Windows logs device installs to inf/setupapi.dev.log. */
int DiInstallDevice(void *hwndParent, DEVICE_SET *set, SP_DEVINFO_DATA *device, SP_DRVINFO_DATA *driver, int flags, int *needReboot)
{
    char field[4][256], path[4096];
    for (int i = 0; i < set->count; i++)
        if (set->drivers[i].Reserved == driver->Reserved) {
            FILE *log = fopen(windir(path, "inf/setupapi.dev.log"), "a");
            find_device(NULL, device->DevInst, field);
            fprintf(log, "%s\toem%d.inf\t%s\n", field[0], (int)driver->Reserved - 1, set->drivers[i].ProviderName);
            fclose(log);
            *needReboot = 0;
            return 1;
        }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}
