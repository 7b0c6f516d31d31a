/*
 * Stand-in for the Windows DLL kernel32.dll on Linux (not Windows code): only the functions that
 * Library's Folder calls, FindFirstFileW, FindNextFileW, FindClose and FormatMessageW, doing their
 * work with the folder listing and error texts of this system. Built as libkernel32.so and loaded
 * through the dllmap in Library.dll.config.
 */
#include <dirent.h>
#include <errno.h>
#include <fnmatch.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define FILE_ATTRIBUTE_READONLY 0x01
#define FILE_ATTRIBUTE_HIDDEN 0x02
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define ERROR_NO_MORE_FILES 18
#define INVALID_HANDLE_VALUE ((void *)-1)

/* Folder.WIN32_FIND_DATA as Mono marshals it on Linux (CharSet.Auto: names in UTF-8). */
typedef struct {
    uint32_t fileAttributes;
    uint32_t creationTime_lowDateTime;
    uint32_t creationTime_highDateTime;
    uint32_t lastAccessTime_lowDateTime;
    uint32_t lastAccessTime_highDateTime;
    uint32_t lastWriteTime_lowDateTime;
    uint32_t lastWriteTime_highDateTime;
    uint32_t fileSizeHigh;
    uint32_t fileSizeLow;
    uint32_t reserved0;
    uint32_t reserved1;
    char fileName[260];
    char alternateFileName[14];
} WIN32_FIND_DATA;

typedef struct {
    DIR *dir;
    char folder[PATH_MAX];
    char pattern[NAME_MAX + 1];
} FIND_HANDLE;

static void set_filetime(struct timespec t, uint32_t *low, uint32_t *high)
{
    /* FILETIME counts 100 ns from 1601-01-01 UTC. */
    uint64_t value = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    *low = (uint32_t)value;
    *high = (uint32_t)(value >> 32);
}

/* Fills data with the next entry that matches the pattern; 0 when there is none. */
static int next_entry(FIND_HANDLE *h, WIN32_FIND_DATA *data)
{
    struct dirent *entry;
    while ((entry = readdir(h->dir)) != NULL) {
        if (fnmatch(h->pattern, entry->d_name, 0) != 0) {
            continue;
        }
        char path[PATH_MAX];
        struct stat st;
        snprintf(path, sizeof(path), "%s/%s", h->folder, entry->d_name);
        if (stat(path, &st) != 0 && lstat(path, &st) != 0) {
            continue;
        }
        memset(data, 0, sizeof(*data));
        if (S_ISDIR(st.st_mode)) {
            data->fileAttributes |= FILE_ATTRIBUTE_DIRECTORY;
        }
        if (access(path, W_OK) != 0) {
            data->fileAttributes |= FILE_ATTRIBUTE_READONLY;
        }
        if (entry->d_name[0] == '.') {
            data->fileAttributes |= FILE_ATTRIBUTE_HIDDEN;
        }
        if (data->fileAttributes == 0) {
            data->fileAttributes = FILE_ATTRIBUTE_NORMAL;
        }
        set_filetime(st.st_ctim, &data->creationTime_lowDateTime, &data->creationTime_highDateTime);
        set_filetime(st.st_atim, &data->lastAccessTime_lowDateTime, &data->lastAccessTime_highDateTime);
        set_filetime(st.st_mtim, &data->lastWriteTime_lowDateTime, &data->lastWriteTime_highDateTime);
        if (!S_ISDIR(st.st_mode)) {
            data->fileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
            data->fileSizeLow = (uint32_t)st.st_size;
        }
        strncpy(data->fileName, entry->d_name, sizeof(data->fileName) - 1);
        return 1;
    }
    return 0;
}

void *FindFirstFileW(const WCHAR *fileName, WIN32_FIND_DATA *data)
{
    FIND_HANDLE *h = calloc(1, sizeof(FIND_HANDLE));
    if (h == NULL) {
        return INVALID_HANDLE_VALUE;
    }
    utf16_to_utf8(fileName, h->folder, sizeof(h->folder));
    char *slash = strrchr(h->folder, '/');
    strncpy(h->pattern, slash ? slash + 1 : h->folder, sizeof(h->pattern) - 1);
    if (slash == NULL) {
        strcpy(h->folder, ".");
    } else if (slash == h->folder) {
        slash[1] = '\0';
    } else {
        *slash = '\0';
    }
    h->dir = opendir(h->folder);
    if (h->dir == NULL || !next_entry(h, data)) {
        int error = h->dir == NULL ? errno : ENOENT;
        if (h->dir != NULL) {
            closedir(h->dir);
        }
        free(h);
        errno = error;
        return INVALID_HANDLE_VALUE;
    }
    return h;
}

int FindNextFileW(FIND_HANDLE *h, WIN32_FIND_DATA *data)
{
    if (next_entry(h, data)) {
        return 1;
    }
    errno = ERROR_NO_MORE_FILES;
    return 0;
}

int FindClose(FIND_HANDLE *h)
{
    closedir(h->dir);
    free(h);
    return 1;
}

/* FORMAT_MESSAGE_FROM_SYSTEM only: the system's text for the error number, in UTF-16. */
uint32_t FormatMessageW(uint32_t flags, const void *source, uint32_t messageId, uint32_t languageId, WCHAR *buffer, uint32_t size, void *arguments)
{
    (void)flags;
    (void)source;
    (void)languageId;
    (void)arguments;
    if (size == 0) {
        return 0;
    }
    return (uint32_t)utf8_to_utf16(strerror((int)messageId), buffer, size);
}
