/*
 * Stand-in for the Windows system libraries (kernel32, advapi32, netapi32, mpr, shell32) that
 * 001/003 call through DllImport. Built by NimbusCommon/NimbusCommon.csproj into libwin32.so
 * beside the assemblies; NimbusCommon.dll.config and TalriRen.HyperV.dll.config map the Windows
 * library names to it. It exports only the functions the tree calls, with the signatures they
 * declare as Mono marshals them on Linux: CharSet.Unicode strings are UTF-16 (uint16_t *), Ansi,
 * Auto and LPTStr strings are UTF-8, bool is a 4-byte int. A function declared SetLastError leaves
 * its Windows error code in errno, where Mono takes it for Marshal.GetLastWin32Error.
 * It answers from this machine, in the same mapping that MONO_IOMAP=all gives the managed code:
 * the share \\host\share is the folder /host/share, and X:\path is /path.
 */
#define _GNU_SOURCE
#include <crypt.h>
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;
enum {
    NO_ERROR = 0, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_BAD_NETPATH = 53,
    ERROR_BAD_NET_NAME = 67, ERROR_INVALID_PARAMETER = 87, ERROR_INVALID_LEVEL = 124,
    ERROR_MORE_DATA = 234, ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_NO_LOGON_SERVERS = 1311,
    ERROR_LOGON_FAILURE = 1326, ERROR_INVALID_SID = 1337, ERROR_NOT_CONNECTED = 2250
};
#define PATH_LEN 1024

static BOOL done(int code) { errno = code; return code == NO_ERROR; }

static void from_utf16(const uint16_t *s, char *out, size_t n)
{
    size_t o = 0;
    for (; s && *s && o + 4 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
}

/* Writes s as UTF-16 with its terminator; answers the units written (never more than strlen + 1). */
static size_t to_utf16(const char *s, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        if (c >= 0x10000) { out[o++] = 0xD800 + ((c - 0x10000) >> 10); out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        else out[o++] = c;
    }
    out[o++] = 0;
    return o;
}

/* A Windows path as MONO_IOMAP=all opens it: backslashes to slashes, \\host\share to /host/share, X: dropped. */
static void unix_path(const char *win, char *out, size_t n)
{
    size_t o = 0;
    if (((win[0] | 0x20) >= 'a' && (win[0] | 0x20) <= 'z') && win[1] == ':') win += 2;
    for (; *win && o + 1 < n; win++) {
        char c = *win == '\\' ? '/' : *win;
        if (c == '/' && o > 0 && out[o - 1] == '/') continue;
        out[o++] = c;
    }
    if (o == 0) out[o++] = '/';
    out[o] = 0;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Whether \\host\share (or a path in it) can be reached here: the host's folder, then the share's;
 * IPC$ is there on every host. */
static int is_unc(const char *path)
{
    return path && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/');
}

static int unc_status(const char *remote)
{
    char path[PATH_LEN], host[PATH_LEN];
    if (!is_unc(remote)) return ERROR_BAD_NET_NAME;
    unix_path(remote, path, sizeof path);
    const char *share = strchr(path + 1, '/');
    size_t hostLen = share ? (size_t)(share - path) : strlen(path);
    if (hostLen < 2) return ERROR_BAD_NETPATH;
    memcpy(host, path, hostLen);
    host[hostLen] = 0;
    if (!is_dir(host)) return ERROR_BAD_NETPATH;
    if (!share || !share[1] || strncasecmp(share, "/IPC$", 5) == 0) return NO_ERROR;
    return is_dir(path) ? NO_ERROR : ERROR_BAD_NET_NAME;
}

/* ---- mpr / netapi32: network connections, kept for this process (remote name, local device) ---- */
#define MAX_CONNECTIONS 64
static struct { char remote[PATH_LEN]; char local[16]; int used; } connections[MAX_CONNECTIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int add_connection(const char *remote, const char *local)
{
    int code = unc_status(remote), free_slot = -1;
    if (code != NO_ERROR) return code;
    if (!local) local = "";
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CONNECTIONS; i++) {
        if (!connections[i].used) { if (free_slot < 0) free_slot = i; continue; }
        if (!strcasecmp(connections[i].remote, remote) && !strcasecmp(connections[i].local, local)) { free_slot = -2; break; }
    }
    if (free_slot >= 0) {
        snprintf(connections[free_slot].remote, PATH_LEN, "%s", remote);
        snprintf(connections[free_slot].local, sizeof connections[0].local, "%s", local);
        connections[free_slot].used = 1;
    }
    pthread_mutex_unlock(&lock);
    return free_slot == -1 ? ERROR_NOT_ENOUGH_MEMORY : NO_ERROR;
}

/* Drops the connections named by their remote or local name. */
static int cancel_connection(const char *name)
{
    int code = ERROR_NOT_CONNECTED;
    pthread_mutex_lock(&lock);
    for (int i = 0; name && i < MAX_CONNECTIONS; i++) {
        if (connections[i].used && (!strcasecmp(connections[i].remote, name) || !strcasecmp(connections[i].local, name))) {
            connections[i].used = 0;
            code = NO_ERROR;
        }
    }
    pthread_mutex_unlock(&lock);
    return code;
}

/* NetBrowser's NetResource (Ansi). */
typedef struct { int32_t scope, type, displayType, usage; char *localName, *remoteName, *comment, *provider; } NETRESOURCE;

EXPORT int WNetAddConnection2(const NETRESOURCE *res, const char *password, const char *user, int flags)
{
    int code = res ? add_connection(res->remoteName, res->localName) : ERROR_INVALID_PARAMETER;
    done(code);
    return code;
}

EXPORT int WNetCancelConnection2(const char *name, int flags, BOOL force)
{
    int code = cancel_connection(name);
    done(code);
    return code;
}

/* MiscUtil declares it Unicode, but its strings are LPTStr: UTF-8 under Mono. */
EXPORT int WNetGetConnection(const char *localName, char *remoteName, int *length)
{
    int code = ERROR_NOT_CONNECTED;
    pthread_mutex_lock(&lock);
    for (int i = 0; localName && i < MAX_CONNECTIONS; i++) {
        if (!connections[i].used || !connections[i].local[0] || strcasecmp(connections[i].local, localName)) continue;
        int need = strlen(connections[i].remote) + 1;
        if (need > *length) { *length = need; code = ERROR_MORE_DATA; }
        else { memcpy(remoteName, connections[i].remote, need); code = NO_ERROR; }
        break;
    }
    pthread_mutex_unlock(&lock);
    done(code);
    return code;
}

/* MiscUtil's _USE_INFO_2 (CharSet.Auto: UTF-8). */
typedef struct { char *local, *remote, *password; uint32_t status, asgType, refCount, useCount; char *user, *domain; } USE_INFO_2;

EXPORT int NetUseAdd(const char *server, int level, const USE_INFO_2 *info, int *parmError)
{
    int code = info ? add_connection(info->remote, info->local) : ERROR_INVALID_PARAMETER;
    done(code);
    return code;
}

EXPORT int NetUseDel(const uint16_t *server, const uint16_t *name, int force)
{
    char use[PATH_LEN];
    from_utf16(name, use, sizeof use);
    int code = cancel_connection(use);
    done(code);
    return code;
}

/* ---- netapi32: the shares of a host are the folders in /host; drive X is the share X$ ---- */
typedef struct {
    uint16_t *netName; uint32_t type; uint16_t *remark;
    int32_t permissions, maxUses, currentUses; uint16_t *path, *password;
} SHARE_INFO_2;

static int only_dirs(const struct dirent *e) { return e->d_name[0] != '.'; }

EXPORT int NetShareEnum(const uint16_t *server, int level, void **buffer, int prefMaxLen,
                        int *entriesRead, int *totalEntries, int *resume)
{
    char name[PATH_LEN], host[PATH_LEN], path[2 * PATH_LEN];
    struct dirent **list;
    *buffer = NULL;
    *entriesRead = *totalEntries = 0;
    if (level != 2) return ERROR_INVALID_LEVEL;
    from_utf16(server, name, sizeof name);
    if (!name[0]) gethostname(name, sizeof name);
    snprintf(host, sizeof host, "/%s", name + strspn(name, "\\/"));
    int n = scandir(host, &list, only_dirs, alphasort);
    if (n < 0) return ERROR_BAD_NETPATH;
    size_t size = 0;
    for (int i = 0; i < n; i++) size += sizeof(SHARE_INFO_2) + 2 * (2 * strlen(list[i]->d_name) + strlen(host) + 8);
    SHARE_INFO_2 *shares = calloc(1, size + 2);
    uint16_t *text = (uint16_t *)(shares + n);
    int count = 0;
    for (int i = 0; i < n; i++) {
        const char *share = list[i]->d_name;
        snprintf(path, sizeof path, "%s/%s", host, share);
        if (shares && is_dir(path)) {
            SHARE_INFO_2 *s = &shares[count++];
            int drive = strlen(share) == 2 && share[1] == '$';
            if (drive) snprintf(path, sizeof path, "%c:\\", share[0]);
            s->type = share[strlen(share) - 1] == '$' ? 0x80000000u : 0;
            s->maxUses = -1;
            s->netName = text; text += to_utf16(share, text);
            s->remark = text; text += to_utf16("", text);
            s->path = text; text += to_utf16(path, text);
        }
        free(list[i]);
    }
    free(list);
    if (!shares) return ERROR_NOT_ENOUGH_MEMORY;
    *buffer = shares;
    *entriesRead = *totalEntries = count;
    return NO_ERROR;
}

EXPORT int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NO_ERROR;
}

/* ---- kernel32 ---- */
EXPORT BOOL GetDiskFreeSpaceEx(const uint16_t *directory, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
    char win[PATH_LEN], path[PATH_LEN];
    struct statvfs st;
    from_utf16(directory, win, sizeof win);
    unix_path(win, path, sizeof path);
    if (statvfs(path, &st) != 0) {
        int denied = errno == EACCES, unc = is_unc(win) ? unc_status(win) : NO_ERROR;
        return done(denied ? ERROR_ACCESS_DENIED : unc != NO_ERROR ? unc : ERROR_PATH_NOT_FOUND);
    }
    if (freeToCaller) *freeToCaller = (uint64_t)st.f_bavail * st.f_frsize;
    if (total) *total = (uint64_t)st.f_blocks * st.f_frsize;
    if (totalFree) *totalFree = (uint64_t)st.f_bfree * st.f_frsize;
    return done(NO_ERROR);
}

/* Tokens are user ids, as Mono's WindowsIdentity takes them on Linux: nothing to release. */
EXPORT BOOL CloseHandle(intptr_t handle) { return done(NO_ERROR); }

/* ---- advapi32: logons against this machine's accounts ---- */
#define LOGON32_LOGON_NEW_CREDENTIALS 9

static int is_local_domain(const char *domain)
{
    char host[256] = "";
    gethostname(host, sizeof host);
    return !domain || !domain[0] || !strcmp(domain, ".") || !strcasecmp(domain, host) || !strcasecmp(domain, "localhost");
}

/* New credentials are only kept for outbound connections, so the caller stays who it is; any other
 * logon needs a local account whose password matches its hash in /etc/shadow. */
static BOOL logon(const char *user, const char *domain, const char *password, int type, intptr_t *token)
{
    if (type == LOGON32_LOGON_NEW_CREDENTIALS) { *token = geteuid(); return done(NO_ERROR); }
    if (!is_local_domain(domain)) return done(ERROR_NO_LOGON_SERVERS);
    int code = ERROR_LOGON_FAILURE;
    pthread_mutex_lock(&lock);
    struct passwd *pw = user ? getpwnam(user) : NULL;
    struct spwd *sp = pw ? getspnam(user) : NULL;
    const char *hash = sp ? sp->sp_pwdp : pw ? pw->pw_passwd : NULL;
    struct crypt_data *data = calloc(1, sizeof *data);
    int ok = hash && !hash[0] && (!password || !password[0]);
    if (hash && hash[0] && data && hash[0] != '!' && hash[0] != '*' && strcmp(hash, "x") != 0) {
        const char *made = crypt_r(password ? password : "", hash, data);
        ok = made && strcmp(made, hash) == 0;
    }
    if (ok) { *token = pw->pw_uid; code = NO_ERROR; }
    free(data);
    pthread_mutex_unlock(&lock);
    return done(code);
}

/* NetBrowser's declaration (Ansi). */
EXPORT BOOL LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    return logon(user, domain, password, type, token);
}

/* Impersonator's declaration (CharSet.Unicode: Mono looks for the W name first). */
EXPORT BOOL LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int type, int provider, intptr_t *token)
{
    char u[256], d[256], p[256];
    from_utf16(user, u, sizeof u);
    from_utf16(domain, d, sizeof d);
    from_utf16(password, p, sizeof p);
    return logon(u, domain ? d : NULL, p, type, token);
}

EXPORT BOOL DuplicateToken(intptr_t existing, int level, intptr_t *duplicate)
{
    *duplicate = existing;
    return done(NO_ERROR);
}

/* S-R-I-S-S…: the binary SID (revision, count, 48-bit authority big-endian, sub-authorities), in
 * memory the caller releases with Marshal.FreeHGlobal (free under Mono). */
EXPORT BOOL ConvertStringSidToSid(const char *text, uint8_t **sid)
{
    uint32_t subs[15];
    int count = 0;
    char *end;
    if (!text || strncasecmp(text, "S-1-", 4) != 0) return done(ERROR_INVALID_SID);
    uint64_t authority = strtoull(text + 4, &end, 0);
    if (end == text + 4 || authority >> 48) return done(ERROR_INVALID_SID);
    while (*end == '-' && count < 15) {
        const char *start = end + 1;
        unsigned long long v = strtoull(start, &end, 10);
        if (end == start || v > 0xFFFFFFFFull) return done(ERROR_INVALID_SID);
        subs[count++] = (uint32_t)v;
    }
    if (*end) return done(ERROR_INVALID_SID);
    uint8_t *out = malloc(8 + 4 * count);
    if (!out) return done(ERROR_NOT_ENOUGH_MEMORY);
    out[0] = 1;
    out[1] = count;
    for (int i = 0; i < 6; i++) out[2 + i] = authority >> (8 * (5 - i));
    memcpy(out + 8, subs, 4 * count);
    *sid = out;
    return done(NO_ERROR);
}

EXPORT int GetLengthSid(const uint8_t *sid) { return 8 + 4 * sid[1]; }

/* ---- shell32: the only folder asked for is CSIDL_COMMON_PROGRAMS, the menu shared by all users ---- */
#define CSIDL_COMMON_PROGRAMS 0x17

EXPORT BOOL SHGetSpecialFolderPath(intptr_t owner, char *path, int folder, BOOL create)
{
    const char *where = folder == CSIDL_COMMON_PROGRAMS ? "/usr/share/applications" : NULL;
    if (!where || (create && mkdir(where, 0755) != 0 && errno != EEXIST) || !is_dir(where)) return 0;
    strcpy(path, where);
    return 1;
}
