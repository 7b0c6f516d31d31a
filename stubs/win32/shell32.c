/*
 * Stand-in for the Windows DLL shell32.dll on Linux (not Windows code): only the functions that
 * Library's File and Folder call. SHFileOperationW deletes (FO_DELETE), to the freedesktop trash
 * when FOF_ALLOWUNDO is set; SHGetFileInfoW gives a path's display name and type name. Built as
 * libshell32.so and loaded through the dllmap in Library.dll.config.
 */
#define _XOPEN_SOURCE 700
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

#define FO_DELETE 0x0003
#define FOF_ALLOWUNDO 0x0040
#define FOF_FILESONLY 0x0080
#define SHGFI_DISPLAYNAME 0x0200
#define SHGFI_TYPENAME 0x0400

/* Library.IO.Base.SHFILEOPSTRUCT, laid out as Windows' SHFILEOPSTRUCTW. */
typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const WCHAR *pFrom;
    const WCHAR *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCTW;

/* Library.IO.Base.SHFILEINFO, laid out as Windows' SHFILEINFOW. */
typedef struct {
    void *hIcon;
    int32_t iIcon;
    uint32_t dwAttributes;
    WCHAR szDisplayName[260];
    WCHAR szTypeName[80];
} SHFILEINFOW;

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st;
    (void)type;
    (void)ftw;
    return remove(path);
}

static void make_folders(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            mkdir(path, 0700);
            *p = '/';
        }
    }
    mkdir(path, 0700);
}

/* Moves path into the trash with its .trashinfo; 0 on success, else an error number. */
static int move_to_trash(const char *path)
{
    char trash[PATH_MAX], files[PATH_MAX], info[PATH_MAX], absolute[PATH_MAX];
    const char *data = getenv("XDG_DATA_HOME");
    if (data != NULL && *data) {
        snprintf(trash, sizeof(trash), "%s/Trash", data);
    } else {
        snprintf(trash, sizeof(trash), "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "");
    }
    snprintf(files, sizeof(files), "%s/files", trash);
    snprintf(info, sizeof(info), "%s/info", trash);
    make_folders(files);
    make_folders(info);
    if (realpath(path, absolute) == NULL) {
        return errno;
    }
    const char *base = strrchr(absolute, '/') + 1;

    /* The name is made unique by creating its .trashinfo exclusively: name, name.2, name.3 ... */
    char name[NAME_MAX + 1], infoPath[PATH_MAX], target[PATH_MAX];
    FILE *f = NULL;
    for (int i = 1; f == NULL && i < 10000; i++) {
        if (i == 1) {
            snprintf(name, sizeof(name), "%s", base);
        } else {
            snprintf(name, sizeof(name), "%s.%d", base, i);
        }
        snprintf(infoPath, sizeof(infoPath), "%s/%s.trashinfo", info, name);
        snprintf(target, sizeof(target), "%s/%s", files, name);
        if (access(target, F_OK) == 0) {
            continue;
        }
        f = fopen(infoPath, "wx");
        if (f == NULL && errno != EEXIST) {
            return errno;
        }
    }
    if (f == NULL) {
        return EEXIST;
    }
    char date[32];
    time_t now = time(NULL);
    strftime(date, sizeof(date), "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fputs("[Trash Info]\nPath=", f);
    for (const unsigned char *p = (const unsigned char *)absolute; *p; p++) {
        if ((*p >= 'A' && *p <= 'Z') || (*p >= 'a' && *p <= 'z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p)) {
            fputc(*p, f);
        } else {
            fprintf(f, "%%%02X", *p);
        }
    }
    fprintf(f, "\nDeletionDate=%s\n", date);
    fclose(f);
    if (rename(absolute, target) != 0) {
        int error = errno;
        unlink(infoPath);
        return error;
    }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE) {
        return EINVAL;
    }
    int result = 0;
    /* pFrom is a list of names, each ended by a zero, the list by a second zero. */
    for (const WCHAR *name = op->pFrom; name != NULL && *name; ) {
        char path[PATH_MAX];
        struct stat st;
        utf16_to_utf8(name, path, sizeof(path));
        while (*name) {
            name++;
        }
        name++;
        if (lstat(path, &st) != 0) {
            result = errno;
            continue;
        }
        if (S_ISDIR(st.st_mode) && (op->fFlags & FOF_FILESONLY)) {
            continue;
        }
        int error;
        if (op->fFlags & FOF_ALLOWUNDO) {
            error = move_to_trash(path);
        } else if (S_ISDIR(st.st_mode)) {
            error = nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? 0 : errno;
        } else {
            error = unlink(path) == 0 ? 0 : errno;
        }
        if (error != 0) {
            result = error;
        }
    }
    op->fAnyOperationsAborted = 0;
    return result;
}

void *SHGetFileInfoW(const WCHAR *pszPath, uint32_t attributes, SHFILEINFOW *info, uint32_t size, uint32_t flags)
{
    (void)attributes;
    (void)size;
    char path[PATH_MAX];
    struct stat st;
    utf16_to_utf8(pszPath, path, sizeof(path));
    if (stat(path, &st) != 0) {
        return (void *)0;
    }
    size_t length = strlen(path);
    while (length > 1 && path[length - 1] == '/') {
        path[--length] = '\0';
    }
    const char *slash = strrchr(path, '/');
    const char *base = slash && slash[1] ? slash + 1 : path;
    if (flags & SHGFI_DISPLAYNAME) {
        utf8_to_utf16(base, info->szDisplayName, 260);
    }
    if (flags & SHGFI_TYPENAME) {
        /* Windows' names for a folder and for a type it has no registration for. */
        char type[80] = "File";
        const char *dot = strrchr(base, '.');
        if (S_ISDIR(st.st_mode)) {
            strcpy(type, "File folder");
        } else if (dot != NULL && dot != base && dot[1]) {
            snprintf(type, sizeof(type), "%s File", dot + 1);
            for (char *p = type; *p != ' '; p++) {
                if (*p >= 'a' && *p <= 'z') {
                    *p = (char)(*p - 'a' + 'A');
                }
            }
        }
        utf8_to_utf16(type, info->szTypeName, 80);
    }
    return (void *)1;
}
