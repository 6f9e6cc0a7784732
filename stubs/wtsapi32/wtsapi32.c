/* Stand-in for the session and process lists of wtsapi32.dll (Remote Desktop Services), which this host lacks.
   A Windows session is taken to be a Linux login session: a process's session is its audit session
   (/proc/<pid>/sessionid); a process outside any login session (unset, as for services) is in session 0, the
   services' session, which is also the session that Mono reports for every process.
   - WTSEnumerateProcessesEx, level 0: the processes of /proc in the session asked for (WTS_ANY_SESSION: all),
     each with its name (/proc/<pid>/comm) and its owner's SID in the form that Windows gives a Unix user,
     S-1-22-1-<uid> (the advapi32 stand-in turns it back into the user's name). WTSFreeMemoryEx frees the list.
   - WTSEnumerateSessions: the sessions of those processes; session 0 is disconnected, as the services' session
     is on Windows, the others active. WTSFreeMemory frees the list.
   Built by wtsapi32.csproj into libwtsapi32.so; an assembly maps "wtsapi32.dll" to it with a Mono dllmap in its
   .dll.config. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define WTS_ANY_SESSION 0xFFFFFFFEu

typedef struct { uint32_t session, pid; char *name; unsigned char *sid; } WTS_PROCESS_INFO;
typedef struct { uint32_t session; char *station; int state; } WTS_SESSION_INFO;

static uint32_t session_of(const char *pid)
{
    char path[64];
    unsigned long id = 0xFFFFFFFFul;
    FILE *f;
    snprintf(path, sizeof path, "/proc/%s/sessionid", pid);
    if ((f = fopen(path, "r"))) {
        if (fscanf(f, "%lu", &id) != 1)
            id = 0xFFFFFFFFul;
        fclose(f);
    }
    return id == 0xFFFFFFFFul ? 0 : (uint32_t)id;
}

/* S-1-22-1-<uid>: revision 1, two sub-authorities, authority 22. */
static unsigned char *unix_user_sid(uint32_t uid)
{
    unsigned char *sid = calloc(1, 16);
    uint32_t sub[2] = { 1, uid };
    sid[0] = 1;
    sid[1] = 2;
    sid[7] = 22;
    memcpy(sid + 8, sub, sizeof sub);
    return sid;
}

static int numeric(const char *s)
{
    for (; *s; s++)
        if (!isdigit((unsigned char)*s))
            return 0;
    return 1;
}

int WTSEnumerateProcessesEx(void *server, uint32_t *level, uint32_t session, WTS_PROCESS_INFO **out, uint32_t *count)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    WTS_PROCESS_INFO *list = 0;
    uint32_t n = 0, size = 0;
    if (!d)
        return 0;
    if (*level != 0) {
        closedir(d);
        return 0;
    }
    while ((e = readdir(d))) {
        char path[300], name[256] = "";
        struct stat st;
        FILE *f;
        uint32_t s;
        if (!numeric(e->d_name) || ((s = session_of(e->d_name)) != session && session != WTS_ANY_SESSION))
            continue;
        snprintf(path, sizeof path, "/proc/%s", e->d_name);
        if (stat(path, &st) != 0)
            continue;
        snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
        if ((f = fopen(path, "r"))) {
            if (fgets(name, sizeof name, f))
                name[strcspn(name, "\n")] = 0;
            fclose(f);
        }
        if (n == size)
            list = realloc(list, (size = size ? size * 2 : 64) * sizeof *list);
        list[n].session = s;
        list[n].pid = (uint32_t)atol(e->d_name);
        list[n].name = strdup(name);
        list[n].sid = unix_user_sid(st.st_uid);
        n++;
    }
    closedir(d);
    *out = list;
    *count = n;
    return 1;
}

int WTSFreeMemoryEx(int type, WTS_PROCESS_INFO *list, uint32_t count)
{
    uint32_t i;
    for (i = 0; i < count; i++) {
        free(list[i].name);
        free(list[i].sid);
    }
    free(list);
    return 1;
}

int WTSEnumerateSessions(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFO **out, uint32_t *count)
{
    uint32_t level = 0, n = 0, i, j, processes;
    WTS_PROCESS_INFO *list;
    WTS_SESSION_INFO *sessions;
    if (version != 1 || !WTSEnumerateProcessesEx(server, &level, WTS_ANY_SESSION, &list, &processes))
        return 0;
    sessions = calloc(processes + 1, sizeof *sessions);
    for (i = 0; i < processes; i++) {
        for (j = 0; j < n && sessions[j].session != list[i].session; j++)
            ;
        if (j == n) {
            sessions[n].session = list[i].session;
            sessions[n].state = list[i].session == 0 ? 4 /* WTSDisconnected */ : 0 /* WTSActive */;
            n++;
        }
    }
    WTSFreeMemoryEx(1, list, processes);
    *out = sessions;
    *count = n;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }
