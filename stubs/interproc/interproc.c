/*
 * Stand-in for interproc.dll, the product's native publish/subscribe library between local
 * processes (not in the tree and not to be had), as InterprocConnection (003) calls it. Built by
 * NimbusCommon/NimbusCommon.csproj into libinterproc.so beside the assemblies, where Mono finds
 * it for DllImport("interproc.dll"). Strings are UTF-8 char*, C# long is 64-bit.
 * One connection a process: init(client) binds a Unix datagram socket <dir>/c<client>-<pid> in the
 * shared folder <dir> = $TMPDIR/interproc (/tmp/interproc); subscribe(topic) puts an entry of that
 * name in <dir>/<topic>/; publish(topic, …) sends the message to every socket entered there (this
 * process's own too) and drops the entries of processes that are gone; poll waits for the next one.
 * Answers 0 on success, -1 on failure; poll answers -3 when a signal cut the wait (call again).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_MESSAGE 65536
#define MAX_SUBSCRIPTIONS 256
enum { LOG_ERR = 3, LOG_INFO = 6, LOG_DEBUG = 7 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int sock = -1;
static char me[64];
static int topics[MAX_SUBSCRIPTIONS], topicCount;
static char logPath[1024];
static int logLevel = -1;

static void note(int level, const char *format, ...)
{
    FILE *f = level <= logLevel && logPath[0] ? fopen(logPath, "a") : NULL;
    if (!f) return;
    time_t now = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s [%d] %d ", stamp, (int)getpid(), level);
    va_list args;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

/* The shared folder, or a topic's folder in it, made open to every local user like /tmp. */
static const char *folder(char *out, size_t n, int topic, int isTopic)
{
    const char *tmp = getenv("TMPDIR");
    int len = snprintf(out, n, "%s/interproc", tmp && tmp[0] ? tmp : "/tmp");
    if (mkdir(out, 01777) == 0) chmod(out, 01777);
    if (isTopic) {
        snprintf(out + len, n - len, "/%d", topic);
        if (mkdir(out, 01777) == 0) chmod(out, 01777);
    }
    return out;
}

static void address(struct sockaddr_un *to, const char *name)
{
    char dir[512];
    memset(to, 0, sizeof *to);
    to->sun_family = AF_UNIX;
    if (snprintf(to->sun_path, sizeof to->sun_path, "%s/%s", folder(dir, sizeof dir, 0, 0), name) >= (int)sizeof to->sun_path)
        to->sun_path[0] = 0;
}

EXPORT void init_logging(const char *path, int level)
{
    pthread_mutex_lock(&lock);
    snprintf(logPath, sizeof logPath, "%s", path ? path : "");
    for (char *p = logPath; *p; p++) if (*p == '\\') *p = '/';
    logLevel = level;
    pthread_mutex_unlock(&lock);
}

static int leave(int topic)
{
    char path[1024];
    folder(path, sizeof path, topic, 1);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%s", me);
    return unlink(path);
}

static void close_connection(void)
{
    struct sockaddr_un at;
    if (sock < 0) return;
    for (int i = 0; i < topicCount; i++) leave(topics[i]);
    topicCount = 0;
    close(sock);
    sock = -1;
    address(&at, me);
    unlink(at.sun_path);
}

EXPORT int init(int clientNo)
{
    struct sockaddr_un at;
    pthread_mutex_lock(&lock);
    close_connection();
    snprintf(me, sizeof me, "c%d-%d", clientNo, (int)getpid());
    address(&at, me);
    unlink(at.sun_path);
    sock = socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (sock >= 0 && bind(sock, (struct sockaddr *)&at, sizeof at) != 0) { close(sock); sock = -1; }
    if (sock >= 0) chmod(at.sun_path, 0666);
    note(sock >= 0 ? LOG_INFO : LOG_ERR, "init %s: %s", at.sun_path, sock >= 0 ? "ok" : strerror(errno));
    pthread_mutex_unlock(&lock);
    return sock >= 0 ? 0 : -1;
}

EXPORT void destroy(int clientNo)
{
    pthread_mutex_lock(&lock);
    note(LOG_INFO, "destroy %s", me);
    close_connection();
    pthread_mutex_unlock(&lock);
}

EXPORT int subscribe(int topic)
{
    char path[1024];
    int result = -1;
    pthread_mutex_lock(&lock);
    if (sock >= 0 && topicCount < MAX_SUBSCRIPTIONS) {
        folder(path, sizeof path, topic, 1);
        snprintf(path + strlen(path), sizeof path - strlen(path), "/%s", me);
        int f = open(path, O_CREAT | O_WRONLY | O_CLOEXEC, 0666);
        if (f >= 0) {
            close(f);
            int known = 0;
            for (int i = 0; i < topicCount; i++) known |= topics[i] == topic;
            if (!known) topics[topicCount++] = topic;
            result = 0;
        }
    }
    note(result == 0 ? LOG_DEBUG : LOG_ERR, "subscribe %d: %d", topic, result);
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT int unsubscribe(int topic)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; sock >= 0 && i < topicCount; i++) {
        if (topics[i] != topic) continue;
        topics[i] = topics[--topicCount];
        result = leave(topic) == 0 ? 0 : -1;
        break;
    }
    note(LOG_DEBUG, "unsubscribe %d: %d", topic, result);
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT int publish(int topic, const char *msg, int size)
{
    static char packet[MAX_MESSAGE];
    char path[1024];
    struct sockaddr_un to;
    int length = msg ? (int)strnlen(msg, MAX_MESSAGE - 4) : -1;
    pthread_mutex_lock(&lock);
    DIR *dir = sock >= 0 && length >= 0 ? opendir(folder(path, sizeof path, topic, 1)) : NULL;
    if (!dir) { pthread_mutex_unlock(&lock); return -1; }
    if (size >= 0 && size < length) length = size;
    int32_t t = topic;
    memcpy(packet, &t, 4);
    memcpy(packet + 4, msg, length);
    for (struct dirent *e; (e = readdir(dir)) != NULL;) {
        if (e->d_name[0] == '.') continue;
        address(&to, e->d_name);
        if (sendto(sock, packet, length + 4, MSG_DONTWAIT, (struct sockaddr *)&to, sizeof to) >= 0) continue;
        if (errno == ECONNREFUSED || errno == ENOENT) unlinkat(dirfd(dir), e->d_name, 0);
        else if (errno != EAGAIN) note(LOG_ERR, "publish %d to %s: %s", topic, e->d_name, strerror(errno));
    }
    closedir(dir);
    note(LOG_DEBUG, "publish %d: %.*s", topic, length, msg);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Exported as poll, a name libc holds too: this file only waits through ppoll. */
EXPORT int poll_message(int *outTopic, char *outMessage, int *outSize, int maxSize, int64_t pollTimeoutMs) __asm__("poll");
EXPORT int poll_message(int *outTopic, char *outMessage, int *outSize, int maxSize, int64_t pollTimeoutMs)
{
    static char packet[MAX_MESSAGE];
    struct pollfd p = { .fd = sock, .events = POLLIN };
    *outSize = 0;
    if (p.fd < 0 || maxSize < 1) return -1;
    struct timespec wait = { pollTimeoutMs / 1000, pollTimeoutMs % 1000 * 1000000 };
    int ready = ppoll(&p, 1, pollTimeoutMs < 0 ? NULL : &wait, NULL);
    if (ready < 0) return errno == EINTR ? -3 : -1;
    if (ready == 0) return 0;
    ssize_t n = recv(p.fd, packet, sizeof packet, MSG_DONTWAIT);
    if (n < 0) return errno == EINTR || errno == EAGAIN ? -3 : -1;
    if (n < 4) return 0;
    int32_t t;
    memcpy(&t, packet, 4);
    int length = n - 4 < maxSize - 1 ? (int)n - 4 : maxSize - 1;
    memcpy(outMessage, packet + 4, length);
    outMessage[length] = 0;
    *outTopic = t;
    *outSize = length;
    return 0;
}
