/*
 * Stand-in for the Windows registry functions of advapi32.dll that src/Reg.cs calls, for machines
 * other than Windows; the build compiles it into advapi32.dll.so beside the installer. Only
 * HKEY_CURRENT_USER is served: a key is a folder and a string value a file holding its text as
 * UTF-8, under $HOME/.registry/HKEY_CURRENT_USER/<key path with \ as />/<value name>. A key handle
 * is the key's folder path.
 */
#define _XOPEN_SOURCE 700
#include <errno.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pwd.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2
#define HKEY_CURRENT_USER ((intptr_t)(int32_t)0x80000001)
#define PREDEFINED(h) ((uintptr_t)(h) >= (uintptr_t)(intptr_t)(int32_t)0x80000000)  /* HKEY_CLASSES_ROOT and the like */

/* UTF-16 text (n units, or up to its null when n < 0) as UTF-8, with \ turned into / for key paths. */
static char *utf8(const WCHAR *s, long n, int path)
{
    if (n < 0) for (n = 0; s && s[n]; n++) {}
    char *out = malloc(n * 3 + 1), *o = out;
    for (long i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (path && c == '\\') ? '/' : (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* The folder of hKey's subkey sub (or of hKey itself), or NULL for a key other than HKCU's. */
static char *key_dir(intptr_t hKey, const WCHAR *sub)
{
    char base[4096];
    const char *home = getenv("HOME");
    if (!home || !*home) home = getpwuid(getuid())->pw_dir;  /* as .NET finds the home folder */
    if (hKey == HKEY_CURRENT_USER) snprintf(base, sizeof base, "%s/.registry/HKEY_CURRENT_USER", home);
    else if (PREDEFINED(hKey)) return NULL;
    else snprintf(base, sizeof base, "%s", (const char *)hKey);
    char *rel = utf8(sub, -1, 1), *dir = malloc(strlen(base) + strlen(rel) + 2);
    sprintf(dir, *rel ? "%s/%s" : "%s%s", base, rel);
    free(rel);
    return dir;
}

static char *value_file(intptr_t hKey, const WCHAR *name)
{
    char *dir = key_dir(hKey, NULL), *n = utf8(name, -1, 0);
    if (!dir) { free(n); return NULL; }
    char *file = malloc(strlen(dir) + strlen(n) + 2);
    sprintf(file, "%s/%s", dir, n);
    free(dir); free(n);
    return file;
}

int RegCreateKeyExW(intptr_t hKey, const WCHAR *lpSubKey, int reserved, const WCHAR *lpClass, uint32_t options,
                    uint32_t samDesired, void *security, intptr_t *phkResult, uint32_t *lpdwDisposition)
{
    char *dir = key_dir(hKey, lpSubKey);
    if (!dir) return ERROR_INVALID_HANDLE;
    struct stat st;
    if (lpdwDisposition) *lpdwDisposition = stat(dir, &st) == 0 ? REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY;
    for (char *p = dir + 1; ; p++) {
        if (*p != '/' && *p) continue;
        char c = *p; *p = 0;
        int ok = mkdir(dir, 0755) == 0 || errno == EEXIST;
        *p = c;
        if (!ok) { free(dir); return ERROR_ACCESS_DENIED; }
        if (!c) break;
    }
    *phkResult = (intptr_t)dir;
    return ERROR_SUCCESS;
}

int RegSetValueExW(intptr_t hKey, const WCHAR *lpValueName, int reserved, uint32_t dwType, const WCHAR *lpData, int cbData)
{
    char *file = value_file(hKey, lpValueName);
    if (!file) return ERROR_INVALID_HANDLE;
    long n = cbData / 2;
    while (n > 0 && lpData[n - 1] == 0) n--;  /* the terminating null is not part of the text */
    char *text = utf8(lpData, n, 0);
    FILE *f = fopen(file, "wb");
    int ok = f && fputs(text, f) >= 0;
    if (f && fclose(f) != 0) ok = 0;
    free(text); free(file);
    return ok ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

int RegDeleteValueW(intptr_t hKey, const WCHAR *lpValueName)
{
    char *file = value_file(hKey, lpValueName);
    if (!file) return ERROR_INVALID_HANDLE;
    int rc = remove(file) == 0 ? ERROR_SUCCESS : errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
    free(file);
    return rc;
}

static int keep_top;
static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return (keep_top && ftw->level == 0) ? 0 : remove(path);
}

/* Deletes the subkey with all it holds; with no subkey, empties hKey but keeps it. */
int RegDeleteTreeW(intptr_t hKey, const WCHAR *lpSubKey)
{
    char *dir = key_dir(hKey, lpSubKey);
    if (!dir) return ERROR_INVALID_HANDLE;
    struct stat st;
    keep_top = lpSubKey == NULL;
    int rc = stat(dir, &st) != 0 ? ERROR_FILE_NOT_FOUND
           : nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
    free(dir);
    return rc;
}

int RegCloseKey(intptr_t hKey)
{
    if (!PREDEFINED(hKey)) free((void *)hKey);
    return ERROR_SUCCESS;
}
