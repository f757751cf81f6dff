/*
 * win32.c - a stand-in for Windows (shell32.dll and kernel32.dll), used only when
 * 보따리 (BPack) runs under Mono on Linux. BPack.exe.config maps both DLL names to the
 * library built from this file:
 *
 *     gcc -shared -fPIC -o libbpackwin32.so win32.c
 *
 * It implements only the entry points the program's DllImports call, with the struct
 * layouts Mono marshals on x86_64 (LPWStr is UTF-16, a C# bool field is a 4-byte BOOL):
 *
 *   SHFileOperationW                  FO_DELETE with FOF_ALLOWUNDO only: each item goes to the
 *                                     freedesktop trash, $XDG_DATA_HOME/Trash (when set to an
 *                                     absolute path, as the XDG spec asks; else
 *                                     $HOME/.local/share/Trash), with a .trashinfo so a desktop
 *                                     can restore it. A taken name is numbered name, name.2,
 *                                     name.3, ...  rename(2) first; across file systems it
 *                                     copies, then deletes. Returns 0, or an errno value
 *                                     (EINVAL for any other wFunc or without FOF_ALLOWUNDO).
 *   GetVolumeNameForVolumeMountPointW  \\?\Volume{MMMMMMMM-0000-0000-0000-mmmmmmmmmmmm}\ made
 *                                     from the root's st_dev (M = major, m = minor, hex).
 *   FindFirstFileW / FindClose        lstat of one path (no wildcards); a symbolic link is a
 *                                     reparse point tagged IO_REPARSE_TAG_SYMLINK.
 *
 * Errors are left in errno, which Mono reports as the "last Win32 error".
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

/* ---- UTF-16 <-> UTF-8 ------------------------------------------------------------ */

/* n units of s (n < 0: up to the NUL) as a malloc'd UTF-8 string; NULL on a lone surrogate. */
static char *to_utf8(const WCHAR *s, ptrdiff_t n)
{
    if (n < 0) for (n = 0; s[n]; n++) ;
    char *out = malloc(3 * n + 1), *o = out;
    if (!out) return NULL;
    for (ptrdiff_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) { free(out); errno = EILSEQ; return NULL; }
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* UTF-8 s into out (cap units, NUL included, truncated to fit); a bad byte becomes U+FFFD. */
static void to_utf16(const char *s, WCHAR *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t k = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 && c < 0xF5 ? 3 : c >= 0xE0 ? 2 : c >= 0xC2 ? 1 : 0;
        if (c >= 0xF5 || (c >= 0x80 && !more)) c = 0xFFFD, more = 0;
        else if (more) c &= 0x3F >> more;
        for (; more; more--, p++) {
            if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = c << 6 | (*p & 0x3F);
        }
        if (c >= 0x10000) {
            if (k + 2 >= cap) break;
            out[k++] = 0xD800 + ((c - 0x10000) >> 10);
            out[k++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (k + 1 >= cap) break;
            out[k++] = c;
        }
    }
    out[k] = 0;
}

/* ---- shell32: SHFileOperationW -> freedesktop trash ------------------------------ */

/* C# SHFILEOPSTRUCT (LayoutKind.Sequential, CharSet.Unicode) as Mono lays it out. */
typedef struct {
    void *hwnd;                       /*  0 */
    uint32_t wFunc;                   /*  8, then 4 bytes of padding */
    const WCHAR *pFrom;               /* 16: paths, each NUL-ended, then an empty one */
    const WCHAR *pTo;                 /* 24 */
    uint16_t fFlags;                  /* 32, then 2 bytes of padding */
    BOOL fAnyOperationsAborted;       /* 36 */
    void *hNameMappings;              /* 40 */
    const WCHAR *lpszProgressTitle;   /* 48 */
} SHFILEOPSTRUCTW;                    /* 56 */
_Static_assert(offsetof(SHFILEOPSTRUCTW, pFrom) == 16 && offsetof(SHFILEOPSTRUCTW, fFlags) == 32 &&
               offsetof(SHFILEOPSTRUCTW, fAnyOperationsAborted) == 36 && sizeof(SHFILEOPSTRUCTW) == 56,
               "SHFILEOPSTRUCTW must match Mono's x86_64 layout");

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40

static int mkdirs(char *path, mode_t mode)   /* mkdir -p; path is restored on return */
{
    for (char *p = path + 1; ; p++) {
        if (*p != '/' && *p) continue;
        char c = *p;
        *p = 0;
        int bad = mkdir(path, mode) != 0 && errno != EEXIST;
        *p = c;
        if (bad) return -1;
        if (!c) return 0;
    }
}

/* $XDG_DATA_HOME/Trash, else $HOME/.local/share/Trash, with files/ and info/ made. */
static int trash_dir(char *dir, size_t cap)
{
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    int n;
    if (xdg && xdg[0] == '/') n = snprintf(dir, cap, "%s/Trash", xdg);
    else if (home && home[0]) n = snprintf(dir, cap, "%s/.local/share/Trash", home);
    else { errno = ENOENT; return -1; }
    if (n < 0 || (size_t)n + 7 >= cap) { errno = ENAMETOOLONG; return -1; }
    strcpy(dir + n, "/files");
    if (mkdirs(dir, 0700)) return -1;
    strcpy(dir + n, "/info");
    if (mkdirs(dir, 0700)) return -1;
    dir[n] = 0;
    return 0;
}

/* Copies one regular file, keeping its mode and times. */
static int copy_file(const char *src, const char *dst, const struct stat *st)
{
    int in = open(src, O_RDONLY);
    if (in < 0) return -1;
    int out = open(dst, O_WRONLY | O_CREAT | O_EXCL, st->st_mode & 07777), rc = out < 0 ? -1 : 0;
    char buf[65536];
    for (ssize_t n; rc == 0 && (n = read(in, buf, sizeof buf)) != 0; ) {
        if (n < 0) { rc = -1; break; }
        for (ssize_t w, done = 0; rc == 0 && done < n; done += w)
            if ((w = write(out, buf + done, n - done)) < 0) rc = -1;
    }
    struct timespec times[2] = { st->st_atim, st->st_mtim };
    if (rc == 0) rc = futimens(out, times);
    int err = errno;
    if (out >= 0 && close(out) && rc == 0) rc = -1, err = errno;
    close(in);
    errno = err;
    return rc;
}

/* Copies src to dst: files, folders and symbolic links (as links). Devices, fifos and sockets fail. */
static int copy_tree(const char *src, const char *dst)
{
    struct stat st;
    if (lstat(src, &st)) return -1;
    if (S_ISREG(st.st_mode)) return copy_file(src, dst, &st);
    if (S_ISLNK(st.st_mode)) {
        char target[PATH_MAX];
        ssize_t n = readlink(src, target, sizeof target - 1);
        if (n < 0) return -1;
        target[n] = 0;
        return symlink(target, dst);
    }
    if (!S_ISDIR(st.st_mode)) { errno = ENOTSUP; return -1; }
    DIR *d = opendir(src);
    if (!d) return -1;
    if (mkdir(dst, 0700)) { closedir(d); return -1; }
    int rc = 0;
    for (struct dirent *e; rc == 0 && (e = readdir(d)); ) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char s[PATH_MAX], t[PATH_MAX];
        if (snprintf(s, sizeof s, "%s/%s", src, e->d_name) >= (int)sizeof s ||
            snprintf(t, sizeof t, "%s/%s", dst, e->d_name) >= (int)sizeof t) { errno = ENAMETOOLONG; rc = -1; }
        else rc = copy_tree(s, t);
    }
    closedir(d);
    if (rc) return -1;
    /* The folder's own mode and times are set last: writing into it changed them. */
    struct timespec times[2] = { st.st_atim, st.st_mtim };
    chmod(dst, st.st_mode & 07777);
    utimensat(AT_FDCWD, dst, times, 0);
    return 0;
}

/* rm -r, not following symbolic links. */
static int remove_tree(const char *path)
{
    struct stat st;
    if (lstat(path, &st)) return -1;
    if (!S_ISDIR(st.st_mode)) return unlink(path);
    DIR *d = opendir(path);
    if (!d) return -1;
    int rc = 0;
    for (struct dirent *e; (e = readdir(d)); ) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char s[PATH_MAX];
        if (snprintf(s, sizeof s, "%s/%s", path, e->d_name) >= (int)sizeof s) { errno = ENAMETOOLONG; rc = -1; }
        else if (remove_tree(s)) rc = -1;
    }
    closedir(d);
    return rc ? -1 : rmdir(path);
}

/* Writes s into f with %XX for every byte but A-Z a-z 0-9 - _ . ~ / (a URI path, as the spec asks). */
static void put_escaped(FILE *f, const char *s)
{
    for (const unsigned char *p = (const unsigned char *)s; *p; p++)
        if ((*p >= 'A' && *p <= 'Z') || (*p >= 'a' && *p <= 'z') || (*p >= '0' && *p <= '9') || strchr("-_.~/", *p))
            fputc(*p, f);
        else
            fprintf(f, "%%%02X", *p);
}

/* Moves one item into the trash. Returns 0 or an errno value. */
static int trash_one(const char *path)
{
    char full[PATH_MAX], dir[PATH_MAX], item[PATH_MAX], info[PATH_MAX], name[NAME_MAX + 1];
    size_t len = strlen(path);
    while (len > 1 && path[len - 1] == '/') len--;           /* "/tmp/dir/" is "/tmp/dir" */
    if (len == 0 || (len == 1 && path[0] == '/')) return EINVAL;
    if (path[0] == '/') {
        if (len >= sizeof full) return ENAMETOOLONG;
        memcpy(full, path, len), full[len] = 0;
    } else {
        if (!getcwd(full, sizeof full)) return errno;
        size_t c = strlen(full);
        if (c + 1 + len >= sizeof full) return ENAMETOOLONG;
        full[c] = '/', memcpy(full + c + 1, path, len), full[c + 1 + len] = 0;
    }
    struct stat st;
    if (lstat(full, &st)) return errno;
    const char *base = strrchr(full, '/') + 1;
    if (!strcmp(base, ".") || !strcmp(base, "..")) return EINVAL;
    if (trash_dir(dir, sizeof dir)) return errno;

    /* A name is free when neither files/<name> nor info/<name>.trashinfo exists; creating the
     * .trashinfo with O_EXCL claims it. "report.txt" taken: "report.txt.2", then ".3", ... */
    FILE *f = NULL;
    for (int i = 1; !f && i < 100000; i++) {
        if ((i == 1 ? snprintf(name, sizeof name, "%s", base) : snprintf(name, sizeof name, "%s.%d", base, i)) >= (int)sizeof name ||
            snprintf(item, sizeof item, "%s/files/%s", dir, name) >= (int)sizeof item ||
            snprintf(info, sizeof info, "%s/info/%s.trashinfo", dir, name) >= (int)sizeof info) return ENAMETOOLONG;
        if (lstat(item, &st) == 0) continue;
        if (errno != ENOENT) return errno;
        int fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return errno;
        if (fd >= 0 && !(f = fdopen(fd, "w"))) { int e = errno; close(fd); unlink(info); return e; }
    }
    if (!f) return EEXIST;
    time_t now = time(NULL);
    char when[32];
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fputs("[Trash Info]\nPath=", f);
    put_escaped(f, full);
    fprintf(f, "\nDeletionDate=%s\n", when);
    if (fclose(f)) { int e = errno; unlink(info); return e; }

    if (rename(full, item) == 0) return 0;
    int err = errno;
    if (err == EXDEV) {                                      /* another file system: copy, then delete */
        if (copy_tree(full, item) == 0) return remove_tree(full) ? errno : 0;   /* the copy stays in the trash */
        err = errno;
        remove_tree(item);
    }
    unlink(info);
    return err;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (!op) return EINVAL;
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO) || !op->pFrom || !op->pFrom[0]) return EINVAL;
    /* The first item that fails stops the rest, and its errno is the result. */
    for (const WCHAR *p = op->pFrom; *p; ) {
        ptrdiff_t n = 0;
        while (p[n]) n++;
        char *path = to_utf8(p, n);
        int rc = path ? trash_one(path) : EILSEQ;
        free(path);
        if (rc) return rc;
        p += n + 1;
    }
    return 0;
}

/* ---- kernel32 --------------------------------------------------------------------- */

BOOL GetVolumeNameForVolumeMountPointW(const WCHAR *root, WCHAR *out, uint32_t len)
{
    char *path = root ? to_utf8(root, -1) : NULL, name[64];
    struct stat st;
    int ok = path && stat(path, &st) == 0;
    free(path);
    if (!ok) return 0;
    int n = snprintf(name, sizeof name, "\\\\?\\Volume{%08x-0000-0000-0000-%012x}\\", major(st.st_dev), minor(st.st_dev));
    if (!out || len < (uint32_t)n + 1) { errno = ENAMETOOLONG; return 0; }
    to_utf16(name, out, len);
    return 1;
}

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;   /* dwReserved0: the reparse tag */
    WCHAR cFileName[260];
    WCHAR cAlternateFileName[14];
} WIN32_FIND_DATAW;
_Static_assert(sizeof(WIN32_FIND_DATAW) == 592, "WIN32_FIND_DATAW must be 592 bytes");

#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu

/* 100 ns ticks since 1601-01-01 UTC. */
static FILETIME filetime(struct timespec t)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600u) * 10000000u + t.tv_nsec / 100;
    return (FILETIME){ (uint32_t)v, (uint32_t)(v >> 32) };
}

static int find_handle;   /* FindFirstFileW finds one item, so one handle serves every call */

/* The path is one item, not a pattern. Trailing slashes are dropped so that a link is seen
 * as the link. Linux keeps no creation time, so the modification time stands in for it. */
HANDLE FindFirstFileW(const WCHAR *path, WIN32_FIND_DATAW *data)
{
    char *p = path && data ? to_utf8(path, -1) : NULL;
    struct stat st, target;
    size_t n = p ? strlen(p) : 0;
    while (n > 1 && p[n - 1] == '/') p[--n] = 0;
    if (!n || lstat(p, &st)) { free(p); if (!n) errno = ENOENT; return INVALID_HANDLE_VALUE; }
    memset(data, 0, sizeof *data);
    int isDir = S_ISDIR(st.st_mode);
    if (S_ISLNK(st.st_mode)) {
        data->dwFileAttributes = FILE_ATTRIBUTE_REPARSE_POINT;
        data->dwReserved0 = IO_REPARSE_TAG_SYMLINK;
        isDir = stat(p, &target) == 0 && S_ISDIR(target.st_mode);   /* a directory link, as mklink /d */
    }
    if (isDir) data->dwFileAttributes |= FILE_ATTRIBUTE_DIRECTORY;
    if (!data->dwFileAttributes) data->dwFileAttributes = FILE_ATTRIBUTE_NORMAL;
    data->ftCreationTime = data->ftLastWriteTime = filetime(st.st_mtim);
    data->ftLastAccessTime = filetime(st.st_atim);
    if (!S_ISDIR(st.st_mode)) {
        data->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
        data->nFileSizeLow = (uint32_t)st.st_size;
    }
    const char *base = strrchr(p, '/');
    to_utf16(base && base[1] ? base + 1 : p, data->cFileName, 260);
    free(p);
    return &find_handle;
}

BOOL FindClose(HANDLE h)
{
    if (h != &find_handle) { errno = EBADF; return 0; }
    return 1;
}
