/*
 * Stand-in for Windows' Native Wifi client (wlanapi.dll), exporting the calls NativeWifiClient
 * makes, with the struct layouts it marshals. The wireless interfaces are the subfolders, named by
 * GUID, of the folder the setting DRANENIX_WLAN_DIR names; each profile is a file in its interface's
 * folder, named by the profile's <name> and holding its XML as UTF-8. The flags a profile was set
 * with (1 group policy, 2 per-user; 0, all users, is not written) are kept beside it in .<name>.flags
 * and reported in the profile list, as Native Wifi reports them.
 * Build: gcc -shared -fPIC -o wlanapi.dll wlanapi.c
 */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_NOT_FOUND 1168

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { GUID guid; uint16_t description[256]; int32_t state; } WLAN_INTERFACE_INFO;
typedef struct { uint16_t name[256]; uint32_t flags; } WLAN_PROFILE_INFO;
typedef struct { uint32_t count, index; WLAN_INTERFACE_INFO items[]; } WLAN_INTERFACE_INFO_LIST;
typedef struct { uint32_t count, index; WLAN_PROFILE_INFO items[]; } WLAN_PROFILE_INFO_LIST;

static const char *root(void) { return getenv("DRANENIX_WLAN_DIR"); }

static size_t wide_length(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* UTF-16 to a new UTF-8 string, or UTF-8 into a UTF-16 buffer of 256 units. */
static char *to_utf8(const uint16_t *s)
{
    size_t in = wide_length(s) * 2, out = in * 2 + 1;
    char *result = calloc(out, 1), *src = (char *)s, *dst = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &src, &in, &dst, &out);
    iconv_close(cd);
    return result;
}

static void to_utf16(const char *s, uint16_t *buffer)
{
    size_t in = strlen(s), out = 255 * 2;
    char *src = (char *)s, *dst = (char *)buffer;
    memset(buffer, 0, 256 * 2);
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &src, &in, &dst, &out);
    iconv_close(cd);
}

static void guid_text(const GUID *g, char *text)
{
    sprintf(text, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->data1, g->data2, g->data3,
            g->data4[0], g->data4[1], g->data4[2], g->data4[3], g->data4[4], g->data4[5], g->data4[6], g->data4[7]);
}

static int parse_guid(const char *text, GUID *g)
{
    unsigned int b[8];
    if (strlen(text) != 36 || sscanf(text, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &g->data1, &g->data2, &g->data3,
                                     &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    for (int i = 0; i < 8; i++) g->data4[i] = (uint8_t)b[i];
    return 1;
}

/* The interface's folder, or NULL when there is no such interface. */
static char *interface_dir(const GUID *g)
{
    char text[37];
    struct stat st;
    guid_text(g, text);
    char *path = malloc(strlen(root()) + 40);
    sprintf(path, "%s/%s", root(), text);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) { free(path); return NULL; }
    return path;
}

static char *profile_path(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    return path;
}

static char *flags_path(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 10);
    sprintf(path, "%s/.%s.flags", dir, name);
    return path;
}

int WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle)
{
    struct stat st;
    if (!root() || stat(root(), &st) != 0) return ERROR_SERVICE_NOT_ACTIVE;
    *negotiated = 2;
    *handle = malloc(1);
    return 0;
}

int WlanCloseHandle(void *handle, void *reserved) { free(handle); return 0; }

void WlanFreeMemory(void *memory) { free(memory); }

int WlanEnumInterfaces(void *handle, void *reserved, WLAN_INTERFACE_INFO_LIST **list)
{
    DIR *dir = opendir(root());
    if (!dir) return ERROR_SERVICE_NOT_ACTIVE;
    WLAN_INTERFACE_INFO_LIST *result = calloc(1, sizeof *result);
    struct dirent *entry;
    while (result && (entry = readdir(dir))) {
        GUID g;
        if (!parse_guid(entry->d_name, &g)) continue;
        result = realloc(result, sizeof *result + (result->count + 1) * sizeof(WLAN_INTERFACE_INFO));
        WLAN_INTERFACE_INFO *item = &result->items[result->count++];
        item->guid = g;
        to_utf16("Stand-in wireless interface", item->description);
        item->state = 1;
    }
    closedir(dir);
    if (!result) return ERROR_NOT_ENOUGH_MEMORY;
    *list = result;
    return 0;
}

int WlanGetProfileList(void *handle, const GUID *guid, void *reserved, WLAN_PROFILE_INFO_LIST **list)
{
    char *path = interface_dir(guid);
    if (!path) return ERROR_NOT_FOUND;
    DIR *dir = opendir(path);
    WLAN_PROFILE_INFO_LIST *result = calloc(1, sizeof *result);
    struct dirent *entry;
    while (dir && result && (entry = readdir(dir))) {
        if (entry->d_name[0] == '.') continue;
        result = realloc(result, sizeof *result + (result->count + 1) * sizeof(WLAN_PROFILE_INFO));
        WLAN_PROFILE_INFO *item = &result->items[result->count++];
        to_utf16(entry->d_name, item->name);
        item->flags = 0;
        char *flags = flags_path(path, entry->d_name);
        FILE *file = fopen(flags, "r");
        if (file) { if (fscanf(file, "%u", &item->flags) != 1) item->flags = 0; fclose(file); }
        free(flags);
    }
    free(path);
    if (dir) closedir(dir);
    if (!result) return ERROR_NOT_ENOUGH_MEMORY;
    *list = result;
    return 0;
}

int WlanSetProfile(void *handle, const GUID *guid, uint32_t flags, const uint16_t *xml, const uint16_t *security,
                   int overwrite, void *reserved, uint32_t *reason)
{
    *reason = 0;
    char *dir = interface_dir(guid);
    if (!dir) return ERROR_NOT_FOUND;
    char *text = to_utf8(xml), *start = strstr(text, "<name>"), *end = start ? strstr(start, "</name>") : NULL;
    int rc = 0;
    if (!start || !end || end == start + 6 || memchr(start + 6, '/', end - start - 6)) {
        *reason = 1;
        rc = ERROR_INVALID_PARAMETER;
    } else {
        char *name = strndup(start + 6, end - start - 6), *path = profile_path(dir, name), *flags_file = flags_path(dir, name);
        struct stat st;
        FILE *file;
        if (!overwrite && stat(path, &st) == 0) rc = ERROR_ALREADY_EXISTS;
        else if (!(file = fopen(path, "w"))) rc = ERROR_INVALID_PARAMETER;
        else {
            fputs(text, file);
            fclose(file);
            remove(flags_file);
            if (flags && (file = fopen(flags_file, "w"))) { fprintf(file, "%u\n", flags); fclose(file); }
        }
        free(flags_file);
        free(path);
        free(name);
    }
    free(text);
    free(dir);
    return rc;
}

int WlanDeleteProfile(void *handle, const GUID *guid, const uint16_t *name, void *reserved)
{
    char *dir = interface_dir(guid);
    if (!dir) return ERROR_NOT_FOUND;
    char *text = to_utf8(name), *path = profile_path(dir, text), *flags = flags_path(dir, text);
    int rc = remove(path) == 0 ? 0 : ERROR_NOT_FOUND;
    remove(flags);
    free(flags);
    free(path);
    free(text);
    free(dir);
    return rc;
}
