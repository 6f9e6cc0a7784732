/* Stand-in for the Windows shell's application activation manager (COM class 45BA127D-10A8-46EA-8AB7-56EA9078943C,
   interface IApplicationActivationManager), which this host lacks. Mono creates a COM class through
   CoCreateInstance of ole32.dll; this library answers it, built by ole32.csproj into libole32.so and found by the
   program through LD_LIBRARY_PATH (the call is Mono's own, so a program's dllmap does not reach it).
   ActivateApplication activates an app whose package is installed, i.e. whose folder is in the folder that the
   environment variable WINDOWSAPPS names (as for the PackageManager stand-in, stubs/Windows): the folder of
   package family Name_PublisherId is Name_Version_Architecture_ResourceId_PublisherId, and whose id is that of an
   <Application> in the package's AppxManifest.xml. It appends "activate <AppUserModelId>" to the file that
   ACTIVATION_LOG names and starts no process (process id 0). An app whose package is not installed is refused
   with 0x80270134 (package not installed), an app that the manifest does not declare with 0x87B20C15 (the
   code's "app not found"). */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID CLSID_AAM = { 0x45BA127D, 0x10A8, 0x46EA, { 0x8A, 0xB7, 0x56, 0xEA, 0x90, 0x78, 0x94, 0x3C } };
static const GUID IID_AAM = { 0x2e941141, 0x7f97, 0x4756, { 0xba, 0x1d, 0x9d, 0xec, 0xde, 0x89, 0x4a, 0x3d } };
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct { void **vtbl; int refs; } Manager;

static int QueryInterface(Manager *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_AAM, sizeof(GUID))) {
        *out = 0;
        return (int)0x80004002; /* E_NOINTERFACE */
    }
    *out = self;
    self->refs++;
    return 0;
}

static int AddRef(Manager *self) { return ++self->refs; }

static int Release(Manager *self)
{
    int refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

/* Whether a package folder of family "Name_PublisherId" is in WINDOWSAPPS; its manifest's path goes to manifest. */
static int installed(const char *family, char *manifest, size_t size)
{
    const char *root = getenv("WINDOWSAPPS"), *sep = strrchr(family, '_');
    struct dirent *e;
    DIR *d;
    int found = 0;
    if (!root || !sep || !(d = opendir(root)))
        return 0;
    while (!found && (e = readdir(d))) {
        const char *last = strrchr(e->d_name, '_');
        found = strncmp(e->d_name, family, sep - family + 1) == 0 && last && strcmp(last, sep) == 0;
        if (found)
            snprintf(manifest, size, "%s/%s/AppxManifest.xml", root, e->d_name);
    }
    closedir(d);
    return found;
}

/* Whether the manifest has an <Application> element with Id="app". */
static int declared(const char *manifest, const char *app)
{
    char text[65536], id[600], *p = text, *q, *end;
    FILE *f = fopen(manifest, "r");
    size_t n = f ? fread(text, 1, sizeof text - 1, f) : 0;
    if (f)
        fclose(f);
    text[n] = 0;
    snprintf(id, sizeof id, "Id=\"%s\"", app);
    while ((p = strstr(p, "<Application")) && (end = strchr(p, '>'))) {
        *end = 0;
        for (q = p; (q = strstr(q + 1, id)); )
            if (isspace((unsigned char)q[-1]))
                return 1;
        p = end + 1;
    }
    return 0;
}

static int ActivateApplication(Manager *self, const uint16_t *aumid, const uint16_t *args, int options, uint32_t *pid)
{
    char id[512], manifest[4096], *bang;
    const char *log = getenv("ACTIVATION_LOG");
    FILE *f;
    int i;
    for (i = 0; aumid[i] && i < 511; i++)
        id[i] = (char)aumid[i];
    id[i] = 0;
    *pid = 0;
    if (!(bang = strchr(id, '!')))
        return (int)0x80070057; /* E_INVALIDARG */
    *bang = 0;
    if (!installed(id, manifest, sizeof manifest))
        return (int)0x80270134;
    if (!declared(manifest, bang + 1))
        return (int)0x87B20C15;
    *bang = '!';
    if (log && (f = fopen(log, "a"))) {
        fprintf(f, "activate %s\n", id);
        fclose(f);
    }
    return 0;
}

static void *vtable[] = { QueryInterface, AddRef, Release, ActivateApplication };

int CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    Manager *m;
    *out = 0;
    if (memcmp(clsid, &CLSID_AAM, sizeof(GUID)))
        return (int)0x80040154; /* REGDB_E_CLASSNOTREG */
    m = calloc(1, sizeof(Manager));
    m->vtbl = vtable;
    return QueryInterface(m, iid, out);
}
