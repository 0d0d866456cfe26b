/*
 * Stand-in for uidao.dll, the product's native data-access library (not in the tree and not to be
 * had). Built by NimbusCommon/NimbusCommon.csproj into libuidao.so beside the assemblies, where
 * Mono finds it for DllImport("uidao.dll"). It exports only the entry points that the tree calls
 * through Interop/GfsInterop and that NativeImpl needs, with the signatures they declare (strings
 * are UTF-8 char*, bool is a 4-byte int), and does the work in SQLite on the product DB
 * <base path>\DBs\nimbusdb.db, made from NimbusCommon/nimbusdb.sql.
 * Lists come through batons: getAllX runs the query and answers a baton id (> 0); each loadX call
 * fills the next row (N_UIDAO_OK) until N_UIDAO_OBJECTS_EXHUASTED; freeBaton releases it.
 * Product keys: stored keys are listed, but no key decodes and no activation succeeds.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <pthread.h>
#include <sqlite3.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
enum { OK = 0, BAD_CALL = -1, SERVER_ERROR = -2, SERVER_BUSY = -3, NOT_FOUND = -4, EXHAUSTED = -5 };
enum { GFS_NOT_FOUND = -3 };
#define STR_LEN 512          /* Interop.STR_LEN: the room of a buffer handed in without a length */
#define MAX_BATONS 256
#define ERROR_BAD_NETPATH 53 /* the Windows code a share wrapper answers for a missing share */

typedef struct { int used, cols, rows, pos; sqlite3_value **v; } Baton;

static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static sqlite3 *db;
static char dbFile[4096];
static Baton batons[MAX_BATONS];
static int gfsStrLen = STR_LEN;
static __thread char lastErr[1024];
static __thread int lastChanges;

EXPORT int freeBaton(int id);

static int fail(int rc, const char *msg)
{
    snprintf(lastErr, sizeof lastErr, "%s", msg);
    return rc;
}

static void put(char *dst, const char *src, int max)
{
    if (dst && max > 0) snprintf(dst, max, "%s", src ? src : "");
}

static const char *txt(sqlite3_value *v)
{
    const char *s = (const char *)sqlite3_value_text(v);
    return s ? s : "";
}
#define I64(v) sqlite3_value_int64(v)

/* A Windows path as a path here: backslashes become '/'. */
static void unixPath(char *out, size_t size, const char *fmt, const char *path)
{
    snprintf(out, size, fmt, path);
    for (char *p = out; *p; p++)
        if (*p == '\\') *p = '/';
}

/* Opens <base>\DBs\nimbusdb.db, keeping the open connection when it is that file already. */
static int openBase(const char *base)
{
    char path[sizeof dbFile];
    int rc = OK;
    if (!base) return fail(BAD_CALL, "no base path");
    unixPath(path, sizeof path, "%s\\DBs\\nimbusdb.db", base);
    pthread_mutex_lock(&mu);
    if (!db || strcmp(path, dbFile) != 0) {
        if (db) sqlite3_close_v2(db);
        db = NULL;
        dbFile[0] = 0;
        if (sqlite3_open_v2(path, &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_FULLMUTEX, NULL) != SQLITE_OK) {
            rc = fail(SERVER_ERROR, db ? sqlite3_errmsg(db) : "cannot open the database");
            sqlite3_close(db);
            db = NULL;
        } else {
            snprintf(dbFile, sizeof dbFile, "%s", path);
            sqlite3_busy_timeout(db, 10000);
        }
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

/* Prepares sql on the open DB and binds one argument per letter of fmt: s text, i int, l int64. */
static sqlite3_stmt *prep(const char *sql, const char *fmt, va_list ap)
{
    sqlite3_stmt *st = NULL;
    if (!db) {
        fail(BAD_CALL, "no database connected");
        return NULL;
    }
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK) {
        fail(SERVER_ERROR, sqlite3_errmsg(db));
        return NULL;
    }
    for (int i = 0; fmt[i]; i++) {
        if (fmt[i] == 's') sqlite3_bind_text(st, i + 1, va_arg(ap, const char *), -1, SQLITE_TRANSIENT);
        else if (fmt[i] == 'i') sqlite3_bind_int(st, i + 1, va_arg(ap, int));
        else sqlite3_bind_int64(st, i + 1, va_arg(ap, int64_t));
    }
    return st;
}

/* Runs a statement that answers no rows: N_UIDAO_OK, or an error with its text in lastError. */
static int exec(const char *sql, const char *fmt, ...)
{
    va_list ap;
    int rc = OK;
    pthread_mutex_lock(&mu);
    va_start(ap, fmt);
    sqlite3_stmt *st = prep(sql, fmt, ap);
    va_end(ap);
    if (!st) rc = db ? SERVER_ERROR : BAD_CALL;
    else if (sqlite3_step(st) != SQLITE_DONE) rc = fail(SERVER_ERROR, sqlite3_errmsg(db));
    else lastChanges = sqlite3_changes(db);
    sqlite3_finalize(st);
    pthread_mutex_unlock(&mu);
    return rc;
}

/* Runs a query and keeps its rows in a new baton: the baton id (> 0) or an error code. */
static int query(const char *sql, const char *fmt, ...)
{
    va_list ap;
    int id = 0, rc;
    pthread_mutex_lock(&mu);
    va_start(ap, fmt);
    sqlite3_stmt *st = prep(sql, fmt, ap);
    va_end(ap);
    while (id < MAX_BATONS && batons[id].used) id++;
    if (!st) id = db ? SERVER_ERROR : BAD_CALL;
    else if (id == MAX_BATONS) id = fail(SERVER_BUSY, "too many open batons");
    else {
        Baton *b = &batons[id++];
        memset(b, 0, sizeof *b);
        b->used = 1;
        b->cols = sqlite3_column_count(st);
        while ((rc = sqlite3_step(st)) == SQLITE_ROW) {
            b->v = realloc(b->v, sizeof(sqlite3_value *) * b->cols * (b->rows + 1));
            for (int c = 0; c < b->cols; c++)
                b->v[b->rows * b->cols + c] = sqlite3_value_dup(sqlite3_column_value(st, c));
            b->rows++;
        }
        if (rc != SQLITE_DONE) {
            fail(SERVER_ERROR, sqlite3_errmsg(db));
            freeBaton(id);
            id = SERVER_ERROR;
        }
    }
    sqlite3_finalize(st);
    pthread_mutex_unlock(&mu);
    return id;
}

/* Points *row at the baton's next row: N_UIDAO_OK, N_UIDAO_OBJECTS_EXHUASTED after the last one,
 * N_UIDAO_BAD_CALL for a baton that is not open. */
static int next(int id, sqlite3_value ***row)
{
    int rc = OK;
    pthread_mutex_lock(&mu);
    Baton *b = id > 0 && id <= MAX_BATONS ? &batons[id - 1] : NULL;
    if (!b || !b->used) rc = fail(BAD_CALL, "no such baton");
    else if (b->pos >= b->rows) rc = EXHAUSTED;
    else *row = b->v + b->cols * b->pos++;
    pthread_mutex_unlock(&mu);
    return rc;
}

/* Copies the baton's next row into the pointers that follow, one per letter of fmt and column:
 * s text (room maxStrLen), i int (a 4-byte bool too), l int64 (uint64 too). */
static int fetch(int baton, int maxStrLen, const char *fmt, ...)
{
    sqlite3_value **r;
    va_list ap;
    int rc = next(baton, &r);
    if (rc != OK) return rc;
    va_start(ap, fmt);
    for (int i = 0; fmt[i]; i++) {
        if (fmt[i] == 's') put(va_arg(ap, char *), txt(r[i]), maxStrLen);
        else if (fmt[i] == 'i') *va_arg(ap, int *) = I64(r[i]);
        else *va_arg(ap, int64_t *) = I64(r[i]);
    }
    va_end(ap);
    return OK;
}

EXPORT int freeBaton(int id)
{
    int rc = OK;
    pthread_mutex_lock(&mu);
    Baton *b = id > 0 && id <= MAX_BATONS ? &batons[id - 1] : NULL;
    if (!b || !b->used) rc = fail(BAD_CALL, "no such baton");
    else {
        for (int i = 0; i < b->rows * b->cols; i++) sqlite3_value_free(b->v[i]);
        free(b->v);
        memset(b, 0, sizeof *b);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

/* The first column of a query's first row into out: N_UIDAO_OK, N_UIDAO_OBJECT_NOT_FOUND or an error. */
static int scalar(char *out, int max, const char *sql, const char *arg)
{
    sqlite3_value **r;
    int b = query(sql, "s", arg);
    if (b < 0) return b;
    int rc = next(b, &r);
    put(out, rc == OK ? txt(r[0]) : "", max);
    freeBaton(b);
    return rc == OK ? OK : fail(NOT_FOUND, "no such item");
}

/* Runs an INSERT and answers the new row's id through *id; N_UIDAO_OK or an error. */
static int insert(int64_t *id, const char *sql, const char *fmt, ...)
{
    va_list ap;
    int rc = OK;
    pthread_mutex_lock(&mu);
    va_start(ap, fmt);
    sqlite3_stmt *st = prep(sql, fmt, ap);
    va_end(ap);
    if (!st) rc = db ? SERVER_ERROR : BAD_CALL;
    else if (sqlite3_step(st) != SQLITE_DONE) rc = fail(SERVER_ERROR, sqlite3_errmsg(db));
    else *id = sqlite3_last_insert_rowid(db);
    sqlite3_finalize(st);
    pthread_mutex_unlock(&mu);
    return rc;
}

/* N_UIDAO_OK when the last statement changed a row, else N_UIDAO_OBJECT_NOT_FOUND. */
static int changed(int rc)
{
    return rc == OK && lastChanges == 0 ? fail(NOT_FOUND, "no such object") : rc;
}

/* The first column of each row of sql into out (room len each, up to *max); *max comes back as the count. */
static int strings(char **out, int *max, int len, const char *sql)
{
    int n = 0, b = query(sql, "");
    if (b < 0) return b;
    while (n < *max && fetch(b, len, "s", out[n]) == OK) n++;
    freeBaton(b);
    *max = n;
    return OK;
}

/* The first column of a baton's first row as a number (a count), or the baton's error code. */
static int firstInt(int b)
{
    int64_t n = 0;
    if (b < 0) return b;
    fetch(b, 0, "l", &n);
    freeBaton(b);
    return (int)n;
}

/* Joins n numbers into text as "1,0,1". */
static void joinInts(char *out, size_t size, const int *v, int n)
{
    out[0] = 0;
    for (int i = 0; i < n; i++) {
        size_t len = strlen(out);
        snprintf(out + len, size - len, i ? ",%d" : "%d", v[i]);
    }
}

/* ---- environment, settings and errors ---- */

EXPORT int connect_db(const char *basePath)
{
    return openBase(basePath);
}

/* A transaction over the following calls; a failure shows only in lastError. */
EXPORT void beginTX(void)
{
    exec("BEGIN", "");
}

EXPORT void commitTX(void)
{
    exec("COMMIT", "");
}

EXPORT void lastError(char *msg, int maxStrLen)
{
    put(msg, lastErr, maxStrLen);
}

/* Fills keys/vals (each with room for maxStrLen bytes) with the stored settings; *maxKeys goes in
 * as the room of the arrays and comes back as the count. */
EXPORT int loadSettings(const char *basePath, char **keys, char **vals, int *maxKeys, int maxStrLen)
{
    sqlite3_value **r;
    int n = 0, rc = openBase(basePath);
    if (rc != OK) return rc;
    int b = query("SELECT name, value FROM settings ORDER BY name", "");
    if (b < 0) return b;
    while (n < *maxKeys && next(b, &r) == OK) {
        put(keys[n], txt(r[0]), maxStrLen);
        put(vals[n], txt(r[1]), maxStrLen);
        n++;
    }
    freeBaton(b);
    *maxKeys = n;
    return OK;
}

EXPORT int setSettingItem(const char *item, const char *value)
{
    return exec("INSERT OR REPLACE INTO settings (name, value) VALUES (?, ?)", "ss", item, value);
}

EXPORT int storeSettings(const char *basePath, char **keys, char **vals, int keyCount)
{
    int rc = openBase(basePath);
    if (rc == OK) rc = exec("BEGIN", "");
    for (int i = 0; rc == OK && i < keyCount; i++) rc = setSettingItem(keys[i], vals[i]);
    if (rc == OK) return exec("COMMIT", "");
    if (db) exec("ROLLBACK", "");
    return rc;
}

EXPORT int getInternalItem(const char *item, char *value, int maxStrLen)
{
    return scalar(value, maxStrLen, "SELECT value FROM internals WHERE name = ?", item);
}

EXPORT int setInternalItem(const char *item, const char *value)
{
    return exec("INSERT OR REPLACE INTO internals (name, value) VALUES (?, ?)", "ss", item, value);
}

EXPORT int getStatistic(const char *statistic, char *value, int maxStrLen)
{
    return scalar(value, maxStrLen, "SELECT value FROM statistic WHERE name = ?", statistic);
}

/* ---- protected strings (AES-256-CBC, key SHA-256 of the installID, hex of IV + cipher text) ---- */

static int aes(int enc, const unsigned char *in, int len, const char *installId, unsigned char *iv, unsigned char *out, int *outLen)
{
    unsigned char key[32];
    int n1 = 0, n2 = 0, ok;
    EVP_Digest(installId ? installId : "", strlen(installId ? installId : ""), key, NULL, EVP_sha256(), NULL);
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    ok = EVP_CipherInit_ex(c, EVP_aes_256_cbc(), NULL, key, iv, enc) && EVP_CipherUpdate(c, out, &n1, in, len)
        && EVP_CipherFinal_ex(c, out + n1, &n2);
    EVP_CIPHER_CTX_free(c);
    *outLen = n1 + n2;
    return ok ? OK : fail(BAD_CALL, "the protected string does not decrypt with this installID");
}

EXPORT int encryptProtectedString(const char *inKey, const char *installId, char *outKey, int maxStrLen)
{
    int len = inKey ? strlen(inKey) : 0, n, rc;
    unsigned char *buf = malloc(len + 48);
    if (!inKey || !outKey || 2 * (16 + len + 16) + 1 > maxStrLen) rc = fail(BAD_CALL, "no room for the protected string");
    else if (RAND_bytes(buf, 16) != 1) rc = fail(SERVER_ERROR, "no random bytes");
    else if ((rc = aes(1, (const unsigned char *)inKey, len, installId, buf, buf + 16, &n)) == OK)
        for (int i = 0; i < 16 + n; i++) sprintf(outKey + 2 * i, "%02x", buf[i]);
    free(buf);
    return rc;
}

EXPORT int decryptProtectedString(const char *inKey, const char *installId, char *outKey, int maxStrLen)
{
    int len = inKey ? strlen(inKey) / 2 : 0, n, rc = OK;
    unsigned char *buf = malloc(len + 1), *plain = malloc(len + 1);
    for (int i = 0; i < len && rc == OK; i++)
        if (sscanf(inKey + 2 * i, "%2hhx", &buf[i]) != 1) rc = fail(BAD_CALL, "not a protected string");
    if (rc == OK && (len < 32 || len % 16 || strlen(inKey) % 2)) rc = fail(BAD_CALL, "not a protected string");
    if (rc == OK && (rc = aes(0, buf + 16, len - 16, installId, buf, plain, &n)) == OK) {
        if (n >= maxStrLen) rc = fail(BAD_CALL, "no room for the plain string");
        else {
            memcpy(outKey, plain, n);
            outKey[n] = 0;
        }
    }
    free(buf);
    free(plain);
    return rc;
}

EXPORT int generateInstallID(char *output)
{
    unsigned char b[16];
    if (RAND_bytes(b, sizeof b) != 1) return fail(SERVER_ERROR, "no random bytes");
    sprintf(output, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x", b[0], b[1], b[2], b[3],
            b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    return OK;
}

/* ---- share connections: a share \\host\share stands at /host/share here; credentials are not checked ---- */

static int shareExists(const char *share)
{
    char path[4096];
    struct stat s;
    if (!share) return ERROR_BAD_NETPATH;
    unixPath(path, sizeof path, "%s", share);
    return stat(path, &s) == 0 && S_ISDIR(s.st_mode) ? 0 : ERROR_BAD_NETPATH;
}

EXPORT int connectToShareWrapper(const char *username, const char *password, const char *share, int force)
{
    return shareExists(share);
}

EXPORT int testCredentialsForShareWrapper(const char *username, const char *password, const char *share)
{
    return shareExists(share);
}

EXPORT int closeConnectionToShareWrapper(const char *share)
{
    return 0;
}

/* ---- job log ---- */

/* Adds an entry, or rewrites entry *entryId when it is given (> 0), as progress lines do. */
static int jobEntry(int64_t jobId, int status, int64_t messageId, const char *description, int *entryId)
{
    int64_t id;
    int rc;
    if (entryId && *entryId > 0)
        return changed(exec("UPDATE job_entry SET status = ?, timestamp = ?, messageId = ?, description = ? WHERE entryID = ?",
                            "illsi", status, (int64_t)time(NULL), messageId, description, *entryId));
    rc = insert(&id, "INSERT INTO job_entry (jobID, status, timestamp, messageId, description) VALUES (?, ?, ?, ?, ?)",
                "lills", jobId, status, (int64_t)time(NULL), messageId, description);
    if (rc == OK && entryId) *entryId = (int)id;
    return rc;
}

EXPORT int saveJobEntryBad(int64_t jobId, int status, const char *description)
{
    return jobEntry(jobId, status, 0, description, NULL);
}

EXPORT int saveJobEntryBadEx(int64_t jobId, int status, const char *description, int *entryId)
{
    return jobEntry(jobId, status, 0, description, entryId);
}

EXPORT int saveJobEntryEx(int64_t jobId, int status, int messageId, const char *description, int *entryId)
{
    return jobEntry(jobId, status, messageId, description, entryId);
}

EXPORT int getJobEntriesByJobId(int64_t jobId)
{
    return query("SELECT entryID, status, timestamp, messageId, description FROM job_entry WHERE jobID = ? ORDER BY entryID",
                 "l", jobId);
}

EXPORT int loadJobEntry(int baton, int maxStrLen, int64_t *id, int *status, int64_t *timestamp, int64_t *messageId, char *paramz)
{
    return fetch(baton, maxStrLen, "lills", id, status, timestamp, messageId, paramz);
}

EXPORT int getNativeLocalizedString(int messageId, const char *lang, const char *locale, char *outmsg, int *max)
{
    sqlite3_value **r;
    int b = query("SELECT text FROM job_message WHERE messageId = ? AND lang = ? AND locale = ?", "iss", messageId, lang, locale);
    if (b < 0) return b;
    int rc = next(b, &r) == OK ? OK : fail(NOT_FOUND, "no such message");
    if (rc == OK) {
        put(outmsg, txt(r[0]), *max);
        *max = strlen(outmsg);
    }
    freeBaton(b);
    return rc;
}

/* Formats one value by one printf conversion of a message (e.g. "%d", "%-5.2f", "%s"). */
EXPORT int printfStyle(const char *format, const char *param, char *output)
{
    char spec[40], f[48];
    size_t n = format ? strlen(format) : 0, k = 0;
    if (n < 2 || n > 32 || format[0] != '%' || !param || !output) return fail(BAD_CALL, "not a printf conversion");
    for (size_t i = 1; i + 1 < n; i++)
        if (strchr("-+ #0123456789.", format[i])) spec[k++] = format[i];
    spec[k] = 0;
    char conv = format[n - 1];
    if (strchr("di", conv)) {
        snprintf(f, sizeof f, "%%%slld", spec);
        snprintf(output, STR_LEN, f, strtoll(param, NULL, 10));
    } else if (strchr("uxXo", conv)) {
        snprintf(f, sizeof f, "%%%sll%c", spec, conv);
        snprintf(output, STR_LEN, f, strtoull(param, NULL, 10));
    } else if (strchr("eEfFgG", conv)) {
        snprintf(f, sizeof f, "%%%s%c", spec, conv);
        snprintf(output, STR_LEN, f, strtod(param, NULL));
    } else if (strchr("sSc", conv)) {
        snprintf(f, sizeof f, "%%%ss", spec);
        snprintf(output, STR_LEN, f, param);
    } else
        return fail(BAD_CALL, "not a printf conversion");
    return OK;
}

/* ---- hosts, VMs and jobs ---- */

#define HOST_COLS "SELECT hostID, virtType, hostName, username, password, uuid, poolID, role, licensed, port FROM host"

EXPORT int getAllHosts(void)
{
    return query(HOST_COLS " WHERE deleteFlag IS NULL ORDER BY hostID", "");
}

EXPORT int getOneHost(int64_t id)
{
    return query(HOST_COLS " WHERE deleteFlag IS NULL AND hostID = ?", "l", id);
}

EXPORT int loadHost(int baton, int maxStrLen, int64_t *id, int *type, char *hostname, char *username, char *password,
                    char *uuid, char *poolid, int *master, int *licensed, int *port)
{
    return fetch(baton, maxStrLen, "lisssssiii", id, type, hostname, username, password, uuid, poolid, master, licensed, port);
}

/* Writes host *id, or a new host (id back in *id) when *id <= 0. */
EXPORT int saveHost(int64_t *id, const char *hostname, int type, const char *username, const char *password, const char *uuid,
                    const char *poolid, int master, int licensed, int port)
{
    return insert(id, "INSERT OR REPLACE INTO host (hostID, hostName, virtType, username, password, uuid, poolID, role, licensed, port)"
                  " VALUES (NULLIF(?, 0), ?, ?, ?, ?, ?, ?, ?, ?, ?)", "lsissssiii", *id > 0 ? *id : 0, hostname, type, username,
                  password, uuid, poolid, master, licensed, port);
}

/* Marks the host deleted; its VMs and versions stay. */
EXPORT int delHost(int64_t id)
{
    return changed(exec("UPDATE host SET deleteFlag = 1 WHERE hostID = ? AND deleteFlag IS NULL", "l", id));
}

/* Writes the VM (a new one when id <= 0) and, unless quickSave, its version's row when version > 0.
 * Answers the VM's id (> 0) or an error code. */
EXPORT int saveVm(int64_t id, int64_t hostId, const char *name, const char *uuid, const char *metaInfo, int version, int format,
                  int maxVersionsOnsite, int maxVersionsOffsite, int action, const char *poolID, int64_t timestamp, int virtType, int quickSave)
{
    int64_t vmid = id;
    int rc = insert(&vmid,
                    "INSERT INTO vm (VMID, hostID, VMName, UUID, metaInfo, maxVersions, maxVersionsOffsite, poolID, virtTech)"
                    " VALUES (NULLIF(?, 0), ?, ?, ?, ?, ?, ?, ?, ?) ON CONFLICT (VMID) DO UPDATE SET hostID = excluded.hostID,"
                    " VMName = excluded.VMName, UUID = excluded.UUID, metaInfo = excluded.metaInfo, maxVersions = excluded.maxVersions,"
                    " maxVersionsOffsite = excluded.maxVersionsOffsite, poolID = excluded.poolID, virtTech = excluded.virtTech",
                    "llsssiisi", id > 0 ? id : 0, hostId, name, uuid, metaInfo, maxVersionsOnsite, maxVersionsOffsite,
                    poolID, virtType);
    if (id > 0) vmid = id;
    if (rc == OK && !quickSave && version > 0)
        rc = exec("INSERT INTO vm_version (VMID, VMVersion, timestamp, vmType, action) VALUES (?, ?, ?, ?, ?)"
                  " ON CONFLICT (VMID, VMVersion) DO UPDATE SET timestamp = excluded.timestamp, vmType = excluded.vmType,"
                  " action = excluded.action", "lilii", vmid, version, timestamp, format, action);
    return rc == OK ? (int)vmid : rc;
}

#define VM_COLS "SELECT v.VMID, v.hostID, v.VMName, v.UUID, v.metaInfo, IFNULL(vv.VMVersion, 0), v.maxVersions," \
    " v.maxVersionsOffsite, IFNULL(vv.committed, 0), IFNULL((SELECT MIN(committed) FROM vm_files f WHERE f.VMID = v.VMID" \
    " AND f.VMVersion = vv.VMVersion), -1), 0, IFNULL(vv.timestamp, 0), IFNULL(vv.size, 0), IFNULL(vv.vmType, 1)," \
    " IFNULL(vv.action, 0), v.poolID, v.authProfile, v.accessIP, v.virtTech FROM vm v LEFT JOIN vm_version vv ON vv.VMID = v.VMID AND "
#define NEWEST "vv.VMVersion = (SELECT MAX(VMVersion) FROM vm_version WHERE VMID = v.VMID)"

EXPORT int getAllVms(void)
{
    return query(VM_COLS NEWEST " WHERE v.deleteFlag IS NULL ORDER BY v.VMID", "");
}

EXPORT int getOneVm(int64_t id)
{
    return query(VM_COLS NEWEST " WHERE v.VMID = ?", "l", id);
}

EXPORT int getAllVmVersions(const char *vmguid)
{
    return query(VM_COLS "1 WHERE v.UUID = ? AND vv.VMID IS NOT NULL ORDER BY vv.timestamp DESC", "s", vmguid);
}

/* A VM with its newest version (getAllVms, getOneVm) or with one of its versions (getAllVmVersions);
 * vmFileStatus is the lowest committed value of the version's files (-1 without files); isDirty is
 * always 0, as nothing here marks a VM dirty. */
EXPORT int loadVm(int baton, int maxStrLen, int64_t *id, int64_t *hostId, char *name, char *uuid, char *metaInfo, int *version,
                  int *maxVersionsOnsite, int *maxVersionsOffsite, int *isCommitted, int *vmFileStatus, int *isDirty,
                  int64_t *timestamp, uint64_t *diskSize, int *format, int *action, char *poolID, int *authProfile, char *ip,
                  int *virtType)
{
    return fetch(baton, maxStrLen, "llsssiiiiiilliisisi", id, hostId, name, uuid, metaInfo, version, maxVersionsOnsite,
                 maxVersionsOffsite, isCommitted, vmFileStatus, isDirty, timestamp, diskSize, format, action, poolID, authProfile,
                 ip, virtType);
}

EXPORT int getAllVmGuids(char **guids, int *maxGuids, int maxStrLen)
{
    return strings(guids, maxGuids, maxStrLen, "SELECT DISTINCT UUID FROM vm WHERE deleteFlag IS NULL ORDER BY UUID");
}

EXPORT int updateVmAccessIP(int64_t vmId, const char *ip)
{
    return changed(exec("UPDATE vm SET accessIP = ? WHERE VMID = ?", "sl", ip, vmId));
}

EXPORT int updateVmAuthProfile(int64_t vmId, int authProfile)
{
    return changed(exec("UPDATE vm SET authProfile = ? WHERE VMID = ?", "il", authProfile, vmId));
}

EXPORT int updateVmRetention(int64_t vmId, int onsite, int offsite)
{
    return changed(exec("UPDATE vm SET maxVersions = ?, maxVersionsOffsite = ? WHERE VMID = ?", "iil", onsite, offsite, vmId));
}

EXPORT int updateVmVersionAction(int64_t vmId, int version, int action)
{
    return changed(exec("UPDATE vm_version SET action = ? WHERE VMID = ? AND VMVersion = ?", "ili", action, vmId, version));
}

/* The number of files of the VM's kept versions (action 1 or -3) that failed their check. */
EXPORT int vmCorruptionCount(const char *guid)
{
    return firstInt(query("SELECT COUNT(*) FROM vm v, vm_files vf, vm_version vmv WHERE v.UUID = ? AND v.VMID = vf.VMID"
                          " AND vmv.VMID = v.VMID AND vf.committed < 0 AND vf.VMVersion = vmv.VMVersion"
                          " AND (vmv.action = 1 OR vmv.action = -3)", "s", guid));
}

/* The number of VMs: only those with a version when justProtected; the appliance's own VMs
 * (ABD targets and templates) only with includeTemplates. */
EXPORT int getVMCounts(int justProtected, int includeTemplates)
{
    return firstInt(query("SELECT COUNT(*) FROM vm WHERE deleteFlag IS NULL AND (NOT ?1 OR VMID IN (SELECT VMID FROM vm_version))"
                          " AND (?2 OR (VMName NOT LIKE 'ABD target%' AND VMName NOT LIKE 'QS ABD Template%'))", "ii",
                          justProtected, includeTemplates));
}

/* Forgets what the data store holds: every VM version and its files. */
EXPORT int wipeoutADS(void)
{
    int rc = exec("DELETE FROM vm_files", "");
    return rc == OK ? exec("DELETE FROM vm_version", "") : rc;
}

/* The machine's volumes: the names under /dev/disk/by-uuid (up to *max, each with STR_LEN room). */
EXPORT int getVolumeGuids(char **guids, int *max)
{
    DIR *d = opendir("/dev/disk/by-uuid");
    struct dirent *e;
    int n = 0;
    while (d && n < *max && (e = readdir(d)))
        if (e->d_name[0] != '.') put(guids[n++], e->d_name, STR_LEN);
    if (d) closedir(d);
    *max = n;
    return OK;
}

/* Writes a job's target path and options: job *id, or a new job (id back in *id) when *id <= 0. */
EXPORT int saveJob(int64_t *id, const char *targetPath, const char *options)
{
    if (*id > 0)
        return changed(exec("UPDATE job SET targetPath = ?, options = ? WHERE jobID = ?", "ssl", targetPath, options, *id));
    return insert(id, "INSERT INTO job (targetPath, options) VALUES (?, ?)", "ss", targetPath, options);
}

#define JOB_COLS "SELECT jobID, name, scheduleID, jobType, beginTime, endTime, originalSize, sizeOnDisk, sizeSent, restoreType," \
    " status, stage, virtType, targetPath, options, restoreOptions, activeState FROM job"
#define SINCE_DAYS " AND beginTime >= strftime('%s', 'now') - ?2 * 86400"

EXPORT int getOneJob(int64_t id)
{
    return query(JOB_COLS " WHERE jobID = ?", "l", id);
}

EXPORT int getAllJobs(int loadDeletedJobs)
{
    return query(JOB_COLS " WHERE (? OR deleteFlag IS NULL) ORDER BY jobID", "i", loadDeletedJobs);
}

EXPORT int getAllJobsByDay(int loadDeletedJobs, int days)
{
    return query(JOB_COLS " WHERE (?1 OR deleteFlag IS NULL)" SINCE_DAYS " ORDER BY jobID", "ii", loadDeletedJobs, days);
}

EXPORT int getAllJobsBySchedule(int schedID, int days)
{
    return query(JOB_COLS " WHERE deleteFlag IS NULL AND scheduleID = ?1" SINCE_DAYS " ORDER BY jobID", "ii", schedID, days);
}

/* A page of jobs, newest first; a type below 0 takes every job type. */
EXPORT int getSomeJobs(int offset, int type, int chunkSize)
{
    return query(JOB_COLS " WHERE deleteFlag IS NULL AND (?2 < 0 OR jobType = ?2) ORDER BY jobID DESC LIMIT ?3 OFFSET ?1", "iii",
                 offset, type, chunkSize);
}

EXPORT int getJobsByVm(const char *name)
{
    return query(JOB_COLS " WHERE deleteFlag IS NULL AND jobID IN (SELECT jv.jobID FROM job_vms jv JOIN vm v ON v.VMID = jv.VMID"
                 " WHERE v.VMName = ?) ORDER BY jobID", "s", name);
}

/* The job and its VMs: versions, success flags, sizes, ids, uuids and host ids (up to *maxVersions),
 * and their names as targets (up to *maxTargets); the counts come back. */
EXPORT int loadJob(int baton, int maxStrLen, int64_t *id, char *name, int64_t *schedId, int *jobType, int64_t *begin, int64_t *end,
                   int64_t *originalSize, int64_t *sizeOnDisk, int64_t *sizeSent, int *restoreType, int *jobStatus, int *stage,
                   int *versions, int *successFlags, uint64_t *sizes, int *vmIds, char **vmUUIDs, int *vmHostIds, int *maxVersions,
                   char **targets, int *virtType, char *targetPath, int *maxTargets, char *jobOptions, char *restoreOptions,
                   int *activeState)
{
    int n = 0, rc = fetch(baton, maxStrLen, "lslillllliiiisssi", id, name, schedId, jobType, begin, end, originalSize, sizeOnDisk,
                          sizeSent, restoreType, jobStatus, stage, virtType, targetPath, jobOptions, restoreOptions, activeState);
    if (rc != OK) return rc;
    int b = query("SELECT jv.version, jv.success, jv.size, jv.VMID, v.UUID, v.hostID, v.VMName FROM job_vms jv"
                  " LEFT JOIN vm v ON v.VMID = jv.VMID WHERE jv.jobID = ? ORDER BY jv.rowid", "l", *id);
    if (b < 0) return b;
    while (n < *maxVersions && fetch(b, maxStrLen, "iilisis", &versions[n], &successFlags[n], &sizes[n], &vmIds[n], vmUUIDs[n],
                                     &vmHostIds[n], n < *maxTargets ? targets[n] : NULL) == OK)
        n++;
    freeBaton(b);
    *maxVersions = n;
    if (n < *maxTargets) *maxTargets = n;
    return OK;
}

/* Marks the job deleted (getAllJobs still lists it when asked for deleted jobs). */
EXPORT int destroyJobEntry(int64_t id)
{
    return changed(exec("UPDATE job SET deleteFlag = 1 WHERE jobID = ?", "l", id));
}

EXPORT int destroyJobLogEntry(int64_t id)
{
    return changed(exec("DELETE FROM job_entry WHERE entryID = ?", "l", id));
}

/* ---- schedules ---- */

#define SCHED_COLS "SELECT scheduleID, name, jobType, timestamp, schedType, schedInterval, occurances, virtType, days, options," \
    " restoreOptions, targetPath, runBase, extensions, active FROM schedule"

EXPORT int getSchedules(void)
{
    return query(SCHED_COLS " ORDER BY scheduleID", "");
}

EXPORT int getOneSchedule(int64_t id)
{
    return query(SCHED_COLS " WHERE scheduleID = ?", "l", id);
}

EXPORT int getSchedulesByName(const char *name)
{
    return query(SCHED_COLS " WHERE name = ? ORDER BY scheduleID", "s", name);
}

EXPORT int getSchedulesByVm(const char *vmName)
{
    return query(SCHED_COLS " WHERE scheduleID IN (SELECT scheduleID FROM schedule_vms WHERE name = ?) ORDER BY scheduleID", "s", vmName);
}

/* Writes schedule *schedId, or a new one (id back in *schedId) when *schedId <= 0, with its days (7),
 * job options (options), restore options (passwd), VMs (a VM's id found by its uuid, its type the
 * schedule's virtType) and extensions. */
EXPORT int saveSchedule(int64_t *schedId, const char *schedName, int jobType, int64_t timestamp, int schedType, int interval,
                        int occurances, int *days, const char *options, const char *passwd, const char *targetPath,
                        char **targets, char **targetGuids, int *targetVersions, int virtType, int targetCount, int runBase,
                        int *extensions, int extensionCount, int active)
{
    char d[64], ext[4096];
    joinInts(d, sizeof d, days, 7);
    joinInts(ext, sizeof ext, extensions, extensionCount);
    int rc = insert(schedId, "INSERT OR REPLACE INTO schedule (scheduleID, name, jobType, timestamp, schedType, schedInterval,"
                    " occurances, virtType, days, options, restoreOptions, targetPath, runBase, extensions, active)"
                    " VALUES (NULLIF(?, 0), ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", "lsiliiiissssisi",
                    *schedId > 0 ? *schedId : 0, schedName, jobType, timestamp, schedType, interval, occurances, virtType, d,
                    options, passwd, targetPath, runBase, ext, active);
    if (rc == OK) rc = exec("DELETE FROM schedule_vms WHERE scheduleID = ?", "l", *schedId);
    for (int i = 0; rc == OK && i < targetCount; i++)
        rc = exec("INSERT INTO schedule_vms (scheduleID, vmid, name, uuid, type, version)"
                  " VALUES (?1, (SELECT VMID FROM vm WHERE UUID = ?3), ?2, ?3, ?4, ?5)", "lssii", *schedId, targets[i],
                  targetGuids[i], virtType, targetVersions[i]);
    return rc;
}

EXPORT int destroySchedule(int id)
{
    int rc = exec("DELETE FROM schedule_vms WHERE scheduleID = ?", "i", id);
    return rc == OK ? changed(exec("DELETE FROM schedule WHERE scheduleID = ?", "i", id)) : rc;
}

/* Reads up to max comma-separated numbers of text into out; answers the count. */
static int numbers(const char *text, int *out, int max)
{
    int n = 0;
    for (char *end; n < max && *text; text = *end ? end + 1 : end) {
        out[n++] = strtol(text, &end, 10);
        if (end == text) return n - 1;
    }
    return n;
}

/* The schedule's days (7), options (in username), restore options (in password), target path,
 * its VMs (up to *maxTargets) and extensions (up to *extensionCount); the counts come back. */
EXPORT int loadSchedule(int baton, int maxStrLen, int64_t *id, char *schedName, int *jobType, int64_t *timestamp,
                        int *schedType, int *interval, int *occurances, int *virtType, int *days, char *username,
                        char *password, char *targetPath, char **targets, char **targetGuids, int *targetVMIDs,
                        int *targetTypes, int *versions, int *maxTargets, int *runBase, int *extensions,
                        int *extensionCount, int *active)
{
    sqlite3_value **r, **t;
    int n = 0, rc = next(baton, &r);
    if (rc != OK) return rc;
    *id = I64(r[0]);
    put(schedName, txt(r[1]), maxStrLen);
    *jobType = I64(r[2]);
    *timestamp = I64(r[3]);
    *schedType = I64(r[4]);
    *interval = I64(r[5]);
    *occurances = I64(r[6]);
    *virtType = I64(r[7]);
    memset(days, 0, 7 * sizeof *days);
    numbers(txt(r[8]), days, 7);
    put(username, txt(r[9]), maxStrLen);
    put(password, txt(r[10]), maxStrLen);
    put(targetPath, txt(r[11]), maxStrLen);
    *runBase = I64(r[12]);
    *extensionCount = numbers(txt(r[13]), extensions, *extensionCount);
    *active = I64(r[14]);
    int b = query("SELECT name, uuid, vmid, type, version FROM schedule_vms WHERE scheduleID = ? ORDER BY rowid", "l", *id);
    if (b < 0) return b;
    while (n < *maxTargets && next(b, &t) == OK) {
        put(targets[n], txt(t[0]), maxStrLen);
        put(targetGuids[n], txt(t[1]), maxStrLen);
        targetVMIDs[n] = I64(t[2]);
        targetTypes[n] = I64(t[3]);
        versions[n++] = I64(t[4]);
    }
    freeBaton(b);
    *maxTargets = n;
    return OK;
}

/* ---- ABD images ---- */

EXPORT int getAbdImages(void)
{
    return query("SELECT id, poolID, uuid, srid, version FROM abd_image ORDER BY id", "");
}

EXPORT int loadAbdImage(int baton, int maxStrLen, int64_t *id, char *poolID, char *uuid, char *srid, char *version)
{
    return fetch(baton, maxStrLen, "lssss", id, poolID, uuid, srid, version);
}

/* Writes image *id, or a new image (id back in *id) when *id <= 0. */
EXPORT int saveAbdImage(int64_t *id, const char *poolID, const char *uuid, const char *srid, const char *version)
{
    if (*id > 0)
        return changed(exec("UPDATE abd_image SET poolID = ?, uuid = ?, srid = ?, version = ? WHERE id = ?", "ssssl",
                            poolID, uuid, srid, version, *id));
    return insert(id, "INSERT INTO abd_image (poolID, uuid, srid, version) VALUES (?, ?, ?, ?)", "ssss", poolID, uuid, srid, version);
}

/* Deletes the image and, with alsoNets, the ABD networks of its pool. */
EXPORT int delAbdImage(int64_t id, int alsoNets)
{
    int rc = alsoNets ? exec("DELETE FROM abd_net WHERE poolID IN (SELECT poolID FROM abd_image WHERE id = ?)", "l", id) : OK;
    return rc == OK ? changed(exec("DELETE FROM abd_image WHERE id = ?", "l", id)) : rc;
}

/* ---- appliances (ABD), their networks and auth profiles ---- */

#define APP_COLS "SELECT id, name, uuid, poolID, netID, version, ip, mask, gw, dns, srUUID, parentUUID, motion, vmOwner," \
    " publicIP, mac FROM appliance"

EXPORT int getAppliances(void)
{
    return query(APP_COLS " ORDER BY id", "");
}

EXPORT int getOneAppliance(int64_t id)
{
    return query(APP_COLS " WHERE id = ?", "l", id);
}

EXPORT int loadAppliance(int baton, int maxStrLen, int64_t *id, char *appName, char *uuid, char *poolID, char *netID, char *version,
                         char *ip, char *mask, char *gw, char *dns, char *SRuuid, char *parentUuid, int *motion, int *vmOwner,
                         char *publicIP, char *mac)
{
    return fetch(baton, maxStrLen, "lsssssssssssiiss", id, appName, uuid, poolID, netID, version, ip, mask, gw, dns, SRuuid,
                 parentUuid, motion, vmOwner, publicIP, mac);
}

/* Writes appliance *id, or a new one (id back in *id) when *id <= 0. */
EXPORT int saveAppliance(int64_t *id, const char *appName, const char *uuid, const char *poolID, const char *netID,
                         const char *version, const char *ip, const char *mask, const char *gw, const char *dns,
                         const char *SRuuid, const char *parentUuid, int motion, int vmOwner, const char *publicIP, const char *mac)
{
    return insert(id, "INSERT OR REPLACE INTO appliance (id, name, uuid, poolID, netID, version, ip, mask, gw, dns, srUUID,"
                  " parentUUID, motion, vmOwner, publicIP, mac) VALUES (NULLIF(?, 0), ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                  "lsssssssssssiiss", *id > 0 ? *id : 0, appName, uuid, poolID, netID, version, ip, mask, gw, dns, SRuuid,
                  parentUuid, motion, vmOwner, publicIP, mac);
}

EXPORT int delAppliance(int64_t id)
{
    return changed(exec("DELETE FROM appliance WHERE id = ?", "l", id));
}

EXPORT int getAbdNets(void)
{
    return query("SELECT id, poolID, ip, mask, gw, dns, pubAddress, netID, mac, checkedOut FROM abd_net ORDER BY id", "");
}

EXPORT int loadAbdNet(int baton, int maxStrLen, int64_t *id, char *poolID, char *ip, char *mask, char *gw, char *dns,
                      char *pubAddress, char *netID, char *mac, int *checkedOut)
{
    return fetch(baton, maxStrLen, "lssssssssi", id, poolID, ip, mask, gw, dns, pubAddress, netID, mac, checkedOut);
}

/* Writes network *id, or a new one (id back in *id) when *id <= 0. */
EXPORT int saveAbdNet(int64_t *id, const char *poolID, const char *ip, const char *mask, const char *gw, const char *dns,
                      const char *pubAddress, const char *netID, const char *mac, int checkedOut)
{
    return insert(id, "INSERT OR REPLACE INTO abd_net (id, poolID, ip, mask, gw, dns, pubAddress, netID, mac, checkedOut)"
                  " VALUES (NULLIF(?, 0), ?, ?, ?, ?, ?, ?, ?, ?, ?)", "lssssssssi", *id > 0 ? *id : 0, poolID, ip, mask, gw,
                  dns, pubAddress, netID, mac, checkedOut);
}

EXPORT int delAbdNet(int64_t id)
{
    return changed(exec("DELETE FROM abd_net WHERE id = ?", "l", id));
}

/* Checks out network id of the pool: N_UIDAO_OBJECT_NOT_FOUND when it is not there or is checked out already. */
EXPORT int checkoutABD(const char *poolid, int64_t id)
{
    return changed(exec("UPDATE abd_net SET checkedOut = 1 WHERE id = ? AND poolID = ? AND checkedOut = 0", "ls", id, poolid));
}

EXPORT int getAllAuths(void)
{
    return query("SELECT id, name, username, password, context, isDefault FROM AUTHPROFILE ORDER BY id", "");
}

EXPORT int loadAuth(int baton, int maxStrLen, int64_t *id, char *name, char *username, char *password, char *context, int *isDefault)
{
    return fetch(baton, maxStrLen, "lssssi", id, name, username, password, context, isDefault);
}

/* Writes profile *id, or a new one (id back in *id) when *id <= 0. */
EXPORT int saveAuth(int64_t *id, const char *name, const char *username, const char *password, const char *context, int isDefault)
{
    return insert(id, "INSERT OR REPLACE INTO AUTHPROFILE (id, name, username, password, context, isDefault)"
                  " VALUES (NULLIF(?, 0), ?, ?, ?, ?, ?)", "lssssi", *id > 0 ? *id : 0, name, username, password, context, isDefault);
}

EXPORT int delAuth(int64_t id)
{
    return changed(exec("DELETE FROM AUTHPROFILE WHERE id = ?", "l", id));
}

/* ---- product keys: listed when stored; none decodes, none activates ---- */

EXPORT int getAllProductKeys(char **keys, int *max)
{
    return strings(keys, max, STR_LEN, "SELECT productKey FROM product_key ORDER BY installTime, productKey");
}

EXPORT int getProductFeatures(const char *key, int *product, int *edition, int *flavor, int *quantity, int *lifespan,
                              int *uid, int *activationStatus, uint64_t *installTime)
{
    return fail(BAD_CALL, "invalid product key");
}

EXPORT int addProductKey(const char *key, const char *code, int *result)
{
    *result = BAD_CALL;
    return fail(BAD_CALL, "invalid product key: activation refused");
}

/* ---- GFS tags and policies (GfsInterop's codes: not found is -3) ---- */

EXPORT int connect_gfs_db(const char *basePath, int strLen)
{
    gfsStrLen = strLen > 0 ? strLen : STR_LEN;
    return openBase(basePath);
}

/* Replaces the tag's policies; a single policy of -1 (gfsNone) deletes the tag. */
EXPORT int setGfsPoliciesByTag(const char *tag, int *cards, int *versions, int *policies, int numToSet)
{
    int rc = exec("BEGIN", "");
    if (rc == OK) rc = exec("DELETE FROM gfs_policy WHERE tag = ?", "s", tag);
    for (int i = 0; rc == OK && i < numToSet && !(numToSet == 1 && policies[0] == -1); i++)
        rc = exec("INSERT INTO gfs_policy (tag, cardinality, versions, policy) VALUES (?, ?, ?, ?)", "siii", tag, cards[i],
                  versions[i], policies[i]);
    if (rc == OK) return exec("COMMIT", "");
    if (db) exec("ROLLBACK", "");
    return rc;
}

EXPORT int getGfsPoliciesByTag(const char *tag, int *cards, int *versions, int *policies, int *maxInstances)
{
    sqlite3_value **r;
    int n = 0, b = query("SELECT cardinality, versions, policy FROM gfs_policy WHERE tag = ? ORDER BY rowid", "s", tag);
    if (b < 0) return b;
    while (n < *maxInstances && next(b, &r) == OK) {
        cards[n] = I64(r[0]);
        versions[n] = I64(r[1]);
        policies[n++] = I64(r[2]);
    }
    freeBaton(b);
    *maxInstances = n;
    return OK;
}

EXPORT int listGfsTags(char **outTags, int *maxTags)
{
    return strings(outTags, maxTags, gfsStrLen, "SELECT DISTINCT tag FROM gfs_policy ORDER BY tag");
}

EXPORT int getGfsTagForSchedule(int schedId, int siteId, const char *installId, char *outTagName)
{
    sqlite3_value **r;
    int b = query("SELECT tag FROM gfs_schedule WHERE scheduleID = ? AND siteID = ? AND installID = ?", "iis", schedId, siteId, installId);
    if (b < 0) return b;
    int rc = next(b, &r) == OK ? OK : fail(GFS_NOT_FOUND, "the schedule has no GFS tag");
    if (rc == OK) put(outTagName, txt(r[0]), gfsStrLen);
    freeBaton(b);
    return rc;
}

EXPORT int setGfsTagForSchedule(int schedId, int siteId, const char *installId, const char *uniqueTag)
{
    return exec("INSERT OR REPLACE INTO gfs_schedule (scheduleID, siteID, installID, tag) VALUES (?, ?, ?, ?)", "iiss",
                schedId, siteId, installId, uniqueTag);
}

/* The period a version time falls in at a GFS level (Gfs enum): ad hoc each version its own,
 * daily the day, weekly the week from Monday, monthly the month, yearly and eternal the year. */
static int64_t period(int level, uint64_t t, int i)
{
    time_t tt = (time_t)t;
    struct tm tm;
    gmtime_r(&tt, &tm);
    switch (level) {
    case 0: return i;
    case 1: return (int64_t)(t / 86400);
    case 2: return (int64_t)((t / 86400 + 3) / 7);
    case 3: case 4: return (tm.tm_year + 1900) * 12 + tm.tm_mon;
    default: return tm.tm_year + 1900;
    }
}

static int byTimeDesc(const void *a, const void *b, void *times)
{
    uint64_t x = ((uint64_t *)times)[*(const int *)a], y = ((uint64_t *)times)[*(const int *)b];
    return x < y ? 1 : x > y ? -1 : 0;
}

/* Marks which of the versions (epoch times) the schedule's GFS tag keeps: at each of the tag's
 * levels, the newest version of each of the newest `versions` periods (all periods for eternal)
 * gets that level's GfsMask bit; each version's schedule id is the given one. */
EXPORT int getPooledVersions(int schedId, int siteId, const char *installId, const char *uuid, uint64_t *inVersions,
                             int *gfsBitmaps, int *schedIds, int *maxInOut)
{
    static const int mask[] = { 0x10, 0x1, 0x2, 0x4, 0x4, 0x8, 0x8 };
    char tag[STR_LEN];
    int cards[128], versions[128], policies[128], np = 128, n = *maxInOut;
    int rc = getGfsTagForSchedule(schedId, siteId, installId, tag);
    if (rc == OK) rc = getGfsPoliciesByTag(tag, cards, versions, policies, &np);
    if (rc != OK) return rc;
    int *order = malloc(sizeof(int) * (n + 1));
    for (int i = 0; i < n; i++) {
        order[i] = i;
        gfsBitmaps[i] = 0;
        schedIds[i] = schedId;
    }
    qsort_r(order, n, sizeof(int), byTimeDesc, inVersions);
    for (int p = 0; p < np; p++) {
        if (policies[p] < 0 || policies[p] > 6) continue;
        int kept = 0;
        for (int k = 0; k < n && (policies[p] == 6 || kept < versions[p]); k++) {
            int i = order[k];
            if (k > 0 && period(policies[p], inVersions[i], k) == period(policies[p], inVersions[order[k - 1]], k - 1)) continue;
            gfsBitmaps[i] |= mask[policies[p]];
            kept++;
        }
    }
    free(order);
    return OK;
}
