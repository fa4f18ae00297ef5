/*
 * Stand-in for Windows' newdev.dll, for running the project on Linux; not part of the product.
 * The current folder is the machine: devices.txt lists the hardware IDs of its devices, one a
 * line, and installed.txt records each package a device takes. Errors come back in errno, which
 * .NET reads as the last error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define ERROR_NO_COMPAT_DRIVERS 0xE0000228

/* UTF-16 to UTF-8. */
static void to_utf8(const char16_t *text, char *out, size_t size)
{
    size_t in_left = 0, out_left = size - 1;
    char *in = (char *)text;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    while (text[in_left])
        in_left++;
    in_left *= sizeof *text;
    iconv(utf8, &in, &in_left, &out, &out_left);
    iconv_close(utf8);
    *out = 0;
}

static int device_connected(const char *hardware_id)
{
    FILE *devices = fopen("devices.txt", "r");
    char line[1024];
    int found = 0;
    if (!devices)
        return 0;
    while (!found && fgets(line, sizeof line, devices)) {
        line[strcspn(line, "\r\n")] = 0;
        found = strcasecmp(line, hardware_id) == 0;
    }
    fclose(devices);
    return found;
}

/* The whole file as a string, or NULL when it can't be read. */
static char *read_all(const char *path)
{
    FILE *file = fopen(path, "rb");
    char *text = NULL;
    long size;
    if (!file)
        return NULL;
    if (fseek(file, 0, SEEK_END) == 0 && (size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0
        && (text = malloc((size_t)size + 1)) != NULL)
        text[fread(text, 1, (size_t)size, file)] = 0;
    fclose(file);
    return text;
}

int UpdateDriverForPlugAndPlayDevicesW(void *hwndParent, const char16_t *hardwareId,
    const char16_t *fullInfPath, unsigned installFlags, int *rebootRequired)
{
    char id[1024], inf[4096];
    char *text;
    int fits;
    (void)hwndParent;
    (void)installFlags;
    to_utf8(hardwareId, id, sizeof id);
    to_utf8(fullInfPath, inf, sizeof inf);
    *rebootRequired = 0;

    if (!device_connected(id)) {
        errno = (int)ERROR_NO_SUCH_DEVINST;
        return 0;
    }
    text = read_all(inf);
    fits = text && strcasestr(text, id);
    if (!fits) {
        free(text);
        errno = (int)ERROR_NO_COMPAT_DRIVERS;
        return 0;
    }

    /* The INF's Reboot directive asks for a restart once the device has the package. */
    for (char *line = strtok(text, "\n"); line; line = strtok(NULL, "\n"))
        if (strncasecmp(line, "Reboot", 6) == 0)
            *rebootRequired = 1;
    free(text);

    FILE *installed = fopen("installed.txt", "a");
    if (installed) {
        fprintf(installed, "%s\t%s\n", id, inf);
        fclose(installed);
    }
    return 1;
}
