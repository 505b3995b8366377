/*
 * Stand-in for the two Windows DLLs the library calls through P/Invoke, for Mono on Linux
 * (OpenOCD.dll.config maps kernel32.dll and setupapi.dll here):
 *  - kernel32 GetShortPathName: Linux has no 8.3 names, so the path is copied as it is, with
 *    Windows' return rules (its length, or the size needed when the buffer is too small, or 0
 *    when the path does not exist).
 *  - setupapi CM_Get_Device_ID_List_SizeW / CM_Get_Device_ID_ListW: the present USB devices as
 *    instance ids "USB\VID_xxxx&PID_xxxx\<serial>", NUL-separated and double-NUL-terminated:
 *    those under /sys/bus/usb/devices that have a serial, plus every "probe" line of the bench
 *    file named by OPENOCD_STUB_BENCH, read on every call.
 * The device list is UTF-16 (CharSet.Unicode); Mono passes GetShortPathName's CharSet.Auto
 * strings as UTF-8.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

#define CR_SUCCESS 0
#define CR_BUFFER_SMALL 0x1A

int GetShortPathName(const char *path, char *shortPath, int length)
{
    size_t n;
    struct stat st;

    if (path == NULL || stat(path, &st) != 0)
        return 0;
    n = strlen(path);
    if (shortPath == NULL || (size_t)length < n + 1)
        return (int)(n + 1);
    memcpy(shortPath, path, n + 1);
    return (int)n;
}

static int read_line(const char *path, char *out, size_t size)
{
    FILE *f = fopen(path, "r");
    size_t n;
    if (!f)
        return 0;
    if (!fgets(out, (int)size, f))
    {
        fclose(f);
        return 0;
    }
    fclose(f);
    n = strlen(out);
    while (n > 0 && (out[n - 1] == '\n' || out[n - 1] == '\r' || out[n - 1] == ' '))
        out[--n] = 0;
    return n > 0;
}

/* Appends one id (ASCII) to list as UTF-16 with its NUL; returns the new length in characters. */
static size_t append_id(wchar16 *list, size_t used, size_t capacity, const char *id)
{
    size_t n = strlen(id), i;
    if (list != NULL && used + n + 1 <= capacity)
    {
        for (i = 0; i < n; i++)
            list[used + i] = (unsigned char)id[i];
        list[used + n] = 0;
    }
    return used + n + 1;
}

/* Builds the whole list; returns its length in characters, final NUL included. */
static size_t build_list(wchar16 *list, size_t capacity)
{
    size_t used = 0;
    DIR *dir;
    struct dirent *entry;
    char path[512], vid[64], pid[64], serial[256], id[512], line[1024];
    const char *bench;
    FILE *f;

    dir = opendir("/sys/bus/usb/devices");
    if (dir != NULL)
    {
        while ((entry = readdir(dir)) != NULL)
        {
            if (entry->d_name[0] == '.')
                continue;
            snprintf(path, sizeof(path), "/sys/bus/usb/devices/%s/serial", entry->d_name);
            if (!read_line(path, serial, sizeof(serial)))
                continue;
            snprintf(path, sizeof(path), "/sys/bus/usb/devices/%s/idVendor", entry->d_name);
            if (!read_line(path, vid, sizeof(vid)))
                continue;
            snprintf(path, sizeof(path), "/sys/bus/usb/devices/%s/idProduct", entry->d_name);
            if (!read_line(path, pid, sizeof(pid)))
                continue;
            for (char *c = vid; *c; c++)
                if (*c >= 'a' && *c <= 'f') *c -= 32;
            for (char *c = pid; *c; c++)
                if (*c >= 'a' && *c <= 'f') *c -= 32;
            snprintf(id, sizeof(id), "USB\\VID_%s&PID_%s\\%s", vid, pid, serial);
            used = append_id(list, used, capacity, id);
        }
        closedir(dir);
    }

    bench = getenv("OPENOCD_STUB_BENCH");
    if (bench != NULL && (f = fopen(bench, "r")) != NULL)
    {
        while (fgets(line, sizeof(line), f))
        {
            char *hash = strchr(line, '#');
            if (hash)
                *hash = 0;
            if (sscanf(line, " probe %511s", id) == 1)
                used = append_id(list, used, capacity, id);
        }
        fclose(f);
    }

    if (list != NULL && used < capacity)
        list[used] = 0;
    return used + 1;
}

int CM_Get_Device_ID_List_SizeW(uint32_t *length, const wchar16 *filter, uint32_t flags)
{
    (void)filter;
    (void)flags;
    if (length == NULL)
        return 0x1F; /* CR_INVALID_POINTER */
    *length = (uint32_t)build_list(NULL, 0);
    return CR_SUCCESS;
}

int CM_Get_Device_ID_ListW(const wchar16 *filter, wchar16 *buffer, uint32_t length, uint32_t flags)
{
    size_t needed;
    (void)filter;
    (void)flags;
    if (buffer == NULL || length == 0)
        return 0x1F;
    needed = build_list(buffer, length);
    if (needed > length)
        return CR_BUFFER_SMALL;
    return CR_SUCCESS;
}
