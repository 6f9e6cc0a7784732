/* Stand-in for RegOpenKeyEx, RegNotifyChangeKeyValue and RegCloseKey of advapi32.dll, which this host lacks.
   Mono keeps the registry in files (a folder a key, named in lower case, its values in values.xml; HKCU under
   ~/.mono/registry, the other roots under $MONO_REGISTRY_PATH or /etc/mono/registry when that is writable), and the managed
   Microsoft.Win32.Registry does the reads and writes. A handle here is the folder of its key. An asynchronous
   RegNotifyChangeKeyValue starts a thread that looks at the folder (and, with watchSubtree, the folders below it)
   every 200 ms and sets the caller's event once their names, sizes or times change; Mono writes a changed value
   to its file within a few seconds. The event is a Mono wait handle, so it is set through Mono's own
   System.Threading.NativeEventCalls.SetEvent_internal. Built by advapi32.csproj into libadvapi32.so; an assembly
   maps "advapi32.dll" to it with a Mono dllmap in its .dll.config. */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_KEY_DELETED 1018

/* Mono's embedding API, exported by the mono program that loads this library. */
void *mono_get_root_domain(void);
void *mono_thread_attach(void *domain);
void mono_thread_detach(void *thread);
void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

struct key { char *dir; int refs; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *root_name(uintptr_t h)
{
    static const char *names[] = { "ClassesRoot", "CurrentUser", "LocalMachine", "Users", "PerformanceData", "CurrentConfig" };
    uint32_t low = (uint32_t)h;
    if ((h >> 32) != 0 && (h >> 32) != 0xFFFFFFFFu) return NULL;
    return low >= 0x80000000u && low <= 0x80000005u ? names[low - 0x80000000u] : NULL;
}

static char *root_dir(const char *name)
{
    const char *machine = getenv("MONO_REGISTRY_PATH");
    const char *home = getenv("HOME");
    char *dir = malloc(4096);
    if (!machine) machine = "/etc/mono/registry";
    if (strcmp(name, "CurrentUser") != 0 && access(machine, W_OK) == 0)
        snprintf(dir, 4096, "%s/%s", machine, name);
    else
        snprintf(dir, 4096, "%s/.mono/registry/%s", home ? home : "", name);
    return dir;
}

static void release(struct key *k)
{
    pthread_mutex_lock(&lock);
    int last = --k->refs == 0;
    pthread_mutex_unlock(&lock);
    if (last) { free(k->dir); free(k); }
}

unsigned int RegOpenKeyEx(void *parent, const uint16_t *subkey, unsigned int options, int rights, void **result)
{
    const char *root = root_name((uintptr_t)parent);
    char *base = root ? root_dir(root) : strdup(((struct key *)parent)->dir);
    size_t n = strlen(base), i;
    struct key *k = malloc(sizeof *k);
    k->dir = malloc(n + 2 + 3 * 1024);
    strcpy(k->dir, base);
    free(base);
    if (subkey && *subkey) k->dir[n++] = '/';
    for (i = 0; subkey && subkey[i] && i < 1024; i++) {
        uint16_t c = subkey[i];
        if (c == '\\') k->dir[n++] = '/';
        else if (c < 0x80) k->dir[n++] = (char)tolower(c);
        else if (c < 0x800) { k->dir[n++] = 0xC0 | (c >> 6); k->dir[n++] = 0x80 | (c & 0x3F); }
        else { k->dir[n++] = 0xE0 | (c >> 12); k->dir[n++] = 0x80 | ((c >> 6) & 0x3F); k->dir[n++] = 0x80 | (c & 0x3F); }
    }
    k->dir[n] = 0;
    k->refs = 1;
    *result = k;
    return ERROR_SUCCESS;
}

int RegCloseKey(void *handle)
{
    if (!root_name((uintptr_t)handle)) release(handle);
    return ERROR_SUCCESS;
}

/* Adds the names, sizes and times of dir's entries (and, deep, of the folders below it) to a checksum. */
static unsigned long long state(const char *dir, int deep, int *exists)
{
    unsigned long long sum = 0;
    DIR *d = opendir(dir);
    struct dirent *e;
    char path[4096];
    struct stat st;
    *exists = d != NULL;
    if (!d) return 0;
    while ((e = readdir(d)) != NULL) {
        if (e->d_name[0] == '.') continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (stat(path, &st) != 0) continue;
        for (const char *c = e->d_name; *c; c++) sum = sum * 131 + (unsigned char)*c;
        sum += (unsigned long long)st.st_size * 7 + (unsigned long long)st.st_mtim.tv_sec * 1000000007ull + st.st_mtim.tv_nsec;
        if (deep && S_ISDIR(st.st_mode)) { int x; sum += 3 * state(path, 1, &x); }
    }
    closedir(d);
    return sum;
}

struct watch { struct key *key; int deep; void *event; };

static void set_event(void *event)
{
    void *thread = mono_thread_attach(mono_get_root_domain());
    void *calls = mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls");
    void *set = mono_class_get_method_from_name(calls, "SetEvent_internal", 1);
    void *args[1] = { &event };
    mono_runtime_invoke(set, NULL, args, NULL);
    mono_thread_detach(thread);
}

static void *watch_thread(void *arg)
{
    struct watch *w = arg;
    int exists;
    unsigned long long start = state(w->key->dir, w->deep, &exists);
    for (;;) {
        usleep(200000);
        pthread_mutex_lock(&lock);
        int alone = w->key->refs == 1;
        pthread_mutex_unlock(&lock);
        if (alone) break; /* the key was closed: no more notifications */
        if (state(w->key->dir, w->deep, &exists) != start || !exists) { set_event(w->event); break; }
    }
    release(w->key);
    free(w);
    return NULL;
}

unsigned int RegNotifyChangeKeyValue(void *handle, int watchSubtree, unsigned int filter, void *event, int asynchronous)
{
    struct key *k;
    struct watch *w;
    pthread_t thread;
    int exists;
    if (!handle) return ERROR_INVALID_HANDLE;
    if (root_name((uintptr_t)handle)) {
        void *opened;
        RegOpenKeyEx(handle, NULL, 0, 0, &opened);
        k = opened;
        k->refs = 2; /* a root is never closed */
    } else {
        k = handle;
        pthread_mutex_lock(&lock);
        k->refs++;
        pthread_mutex_unlock(&lock);
    }
    state(k->dir, 0, &exists);
    if (!exists) { release(k); return ERROR_KEY_DELETED; }
    w = malloc(sizeof *w);
    w->key = k;
    w->deep = watchSubtree;
    w->event = event;
    if (!asynchronous) { watch_thread(w); return ERROR_SUCCESS; }
    pthread_create(&thread, NULL, watch_thread, w);
    pthread_detach(thread);
    return ERROR_SUCCESS;
}

/* Stand-in for ConvertStringSidToSid and LookupAccountSid: SIDs in their binary form (revision, count of
   sub-authorities, 48-bit authority, 32-bit sub-authorities). The accounts that this host has are the local system
   (S-1-5-18, NT AUTHORITY\SYSTEM) and its Unix users in the form that Windows gives them, S-1-22-1-<uid>
   ("Unix User\<name>", from the password database); any other SID is not mapped (ERROR_NONE_MAPPED). The last
   error is set through errno, which Mono reads as the last Win32 error. */
#include <errno.h>
#include <pwd.h>

#define ERROR_INVALID_SID 1337
#define ERROR_NONE_MAPPED 1332
#define ERROR_INSUFFICIENT_BUFFER 122

int ConvertStringSidToSid(const char *text, unsigned char **sid)
{
    unsigned long long authority;
    unsigned long sub[15];
    int n = 0, used, i;
    const char *p = text;
    if (sscanf(p, "S-1-%llu%n", &authority, &used) != 1) {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    for (p += used; n < 15 && sscanf(p, "-%lu%n", &sub[n], &used) == 1; p += used)
        n++;
    *sid = calloc(1, 8 + 4 * n);
    (*sid)[0] = 1;
    (*sid)[1] = (unsigned char)n;
    for (i = 0; i < 6; i++)
        (*sid)[2 + i] = (unsigned char)(authority >> (8 * (5 - i)));
    for (i = 0; i < n; i++)
        memcpy(*sid + 8 + 4 * i, &(uint32_t){ (uint32_t)sub[i] }, 4);
    return 1;
}

int LookupAccountSid(const char *system, const unsigned char *sid, char *name, uint32_t *name_size,
                     char *domain, uint32_t *domain_size, int *use)
{
    uint32_t sub[2] = { 0, 0 };
    const char *account = 0, *authority = 0;
    struct passwd *user;
    if (sid[1] >= 1)
        memcpy(sub, sid + 8, 4 * (sid[1] > 1 ? 2 : 1));
    if (sid[7] == 5 && sid[1] == 1 && sub[0] == 18) {
        account = "SYSTEM"; authority = "NT AUTHORITY"; *use = 5; /* SidTypeWellKnownGroup */
    } else if (sid[7] == 22 && sid[1] == 2 && sub[0] == 1 && (user = getpwuid(sub[1]))) {
        account = user->pw_name; authority = "Unix User"; *use = 1; /* SidTypeUser */
    }
    if (!account) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (*name_size <= strlen(account) || *domain_size <= strlen(authority)) {
        *name_size = strlen(account) + 1;
        *domain_size = strlen(authority) + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(name, account);
    strcpy(domain, authority);
    *name_size = strlen(account);
    *domain_size = strlen(authority);
    return 1;
}
