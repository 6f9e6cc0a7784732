/* Stand-in for Windows Installer (msi.dll, and msiexec.exe when built with -DMSIEXEC): the entry points that 081's
   NativeMethods declare and its code calls. No install runs. A package Foo.msi is a file of the media folder; its
   Property table is read from Foo.idt beside it (the table's text export: two header lines and a key line, then one
   "Property<TAB>Value" row a line). Installing records the product under
   HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\{ProductCode} in Mono's registry files (values
   DisplayName, DisplayVersion, UpgradeCode, LocalPackage, WindowsInstaller); removing deletes that key; the
   queries read those keys. Strings are UTF-8 (the imports use CharSet.Auto, which Mono marshals as UTF-8).
   Built by msi.csproj into libmsi.so and the program msiexec; a program maps "msi.dll" to libmsi.so with a Mono
   dllmap in its .config. */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_PATCH_PACKAGE_OPEN_FAILED 1635
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_ABSENT 2
#define INSTALLSTATE_DEFAULT 5

static char log_file[4096];
static int ui_level = 1;

/* HKLM of Mono's registry: /etc/mono/registry when it can be written (root), else ~/.mono/registry. */
static void uninstall_dir(char *out, size_t size, const char *product)
{
    const char *root = "/etc/mono/registry";
    char home_root[2048];
    if (access(root, W_OK) != 0) {
        snprintf(home_root, sizeof home_root, "%s/.mono/registry", getenv("HOME") ? getenv("HOME") : ".");
        root = home_root;
    }
    snprintf(out, size, "%s/LocalMachine/software/microsoft/windows/currentversion/uninstall", root);
    if (product) {
        /* Mono keeps a key in a folder of its lower-case name. */
        size_t at = strlen(out);
        snprintf(out + at, size - at, "/%s", product);
        for (char *p = out + at; *p; p++)
            *p = (char)tolower((unsigned char)*p);
    }
}

static void make_dirs(const char *path)
{
    char buf[4096];
    snprintf(buf, sizeof buf, "mkdir -p '%s'", path);
    if (system(buf) != 0)
        fprintf(stderr, "msi: cannot create %s\n", path);
}

static void xml_escape(FILE *f, const char *s)
{
    for (; *s; s++) {
        switch (*s) {
        case '<': fputs("&lt;", f); break;
        case '>': fputs("&gt;", f); break;
        case '&': fputs("&amp;", f); break;
        case '"': fputs("&quot;", f); break;
        default: fputc(*s, f);
        }
    }
}

/* Reads the string value `name` of the key at `dir` (its values.xml) into out; 0 when there is none. */
static int read_value(const char *dir, const char *name, char *out, size_t size)
{
    char path[4096], pattern[512], buf[65536];
    snprintf(path, sizeof path, "%s/values.xml", dir);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    char *p = strstr(buf, pattern);
    if (!p || !(p = strchr(p, '>')))
        return 0;
    p++;
    char *end = strstr(p, "</value>");
    if (!end)
        return 0;
    size_t i = 0;
    while (p < end && i + 1 < size) {
        if (*p == '&') {
            const char *ents[] = {"&lt;", "<", "&gt;", ">", "&amp;", "&", "&quot;", "\""};
            int done = 0;
            for (int e = 0; e < 8 && !done; e += 2)
                if (strncmp(p, ents[e], strlen(ents[e])) == 0) {
                    out[i++] = ents[e + 1][0];
                    p += strlen(ents[e]);
                    done = 1;
                }
            if (done)
                continue;
        }
        out[i++] = *p++;
    }
    out[i] = 0;
    return 1;
}

/* Reads a property of the package's Property table (Foo.idt beside Foo.msi) into out; 0 when it has none. */
static int package_property(const char *package, const char *name, char *out, size_t size)
{
    char path[4096], line[4096];
    snprintf(path, sizeof path, "%s", package);
    char *dot = strrchr(path, '.');
    if (dot && strchr(dot, '/') == NULL)
        *dot = 0;
    strncat(path, ".idt", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    int row = 0, found = 0;
    while (!found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *tab = strchr(line, '\t');
        if (row++ < 3 || !tab)
            continue;
        *tab = 0;
        if (strcmp(line, name) == 0) {
            snprintf(out, size, "%s", tab + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

/* Copies value into the caller's buffer of *len characters, the way msi.dll does: ERROR_MORE_DATA when it does not fit. */
static unsigned int give(const char *value, char *buf, int *len)
{
    int needed = (int)strlen(value);
    if (buf == NULL || *len <= needed) {
        *len = needed;
        return buf == NULL ? ERROR_SUCCESS : ERROR_MORE_DATA;
    }
    strcpy(buf, value);
    *len = needed;
    return ERROR_SUCCESS;
}

/* A verbose log with the lines of a Windows Installer log that 047 reads: the banners, the command line, the
   language (English here), the product's properties, the outcome and the engine's return code. A package that
   cannot be opened names no product. */
static void write_log(const char *log, const char *package, const char *name, const char *version, unsigned int status, const char *command)
{
    if (!log || !*log)
        return;
    FILE *f = fopen(log, "w");
    if (!f)
        return;
    char now[64];
    time_t t = time(NULL);
    strftime(now, sizeof now, "%m/%d/%Y  %H:%M:%S", localtime(&t));
    fprintf(f, "=== Verbose logging started: %s  Build type: SHIP UNICODE 5.00.10011.00  Calling process: msiexec ===\n", now);
    fprintf(f, "MSI (s) (00:00) [00:00:00:000]: Command Line: %s\n", command);
    fprintf(f, "MSI (s) (00:00) [00:00:00:000]: LangId=1033,\nProperty(S): ProductLanguage = 1033\nProperty(S): UserLanguageID = 1033\n");
    if (*name)
        fprintf(f, "Property(S): ProductName = %s\nProperty(S): ProductVersion = %s\n", name, version);
    fprintf(f, "MSI (s) (00:00) [00:00:00:000]: Product: %s -- %s.\n", *name ? name : package,
            status ? "Installation failed" : strstr(command, "/x") ? "Removal completed successfully" : "Installation completed successfully");
    if (*name)
        fprintf(f, "MSI (s) (00:00) [00:00:00:000]: Windows Installer %s the product. Product Name: %s. Product Version: %s. Product Language: 1033. "
                   "Manufacturer: Obrotro. Installation success or error status: %u.\n",
                strstr(command, "/x") ? "removed" : "installed", name, version, status);
    fprintf(f, "MSI (c) (00:00) [00:00:00:000]: MainEngineThread is returning %u\n", status);
    fprintf(f, "=== Verbose logging stopped: %s ===\n", now);
    fclose(f);
}

static unsigned int install(const char *package, const char *command_line, const char *log)
{
    char product[256], upgrade[256] = "", name[1024] = "", version[256] = "", dir[4096];
    if (access(package, R_OK) != 0 || !package_property(package, "ProductCode", product, sizeof product))
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    package_property(package, "UpgradeCode", upgrade, sizeof upgrade);
    package_property(package, "ProductName", name, sizeof name);
    package_property(package, "ProductVersion", version, sizeof version);
    uninstall_dir(dir, sizeof dir, product);
    make_dirs(dir);
    char values[4200];
    snprintf(values, sizeof values, "%s/values.xml", dir);
    FILE *f = fopen(values, "w");
    if (!f)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    char full[4096];
    if (!realpath(package, full))
        snprintf(full, sizeof full, "%s", package);
    const char *names[] = {"DisplayName", "DisplayVersion", "UpgradeCode", "LocalPackage"};
    const char *data[] = {name, version, upgrade, full};
    fputs("<values>\n", f);
    for (int i = 0; i < 4; i++) {
        fprintf(f, "<value name=\"%s\"\ntype=\"string\">", names[i]);
        xml_escape(f, data[i]);
        fputs("</value>\n", f);
    }
    fputs("<value name=\"WindowsInstaller\"\ntype=\"int\">1</value>\n</values>\n", f);
    fclose(f);
    write_log(log, package, name, version, ERROR_SUCCESS, command_line ? command_line : "");
    return ERROR_SUCCESS;
}

static unsigned int uninstall(const char *product, const char *log)
{
    char dir[4096], name[1024] = "", version[256] = "", command[4096];
    uninstall_dir(dir, sizeof dir, product);
    if (!read_value(dir, "DisplayName", name, sizeof name))
        return ERROR_UNKNOWN_PRODUCT;
    read_value(dir, "DisplayVersion", version, sizeof version);
    snprintf(command, sizeof command, "rm -rf '%s'", dir);
    if (system(command) != 0)
        return ERROR_INVALID_PARAMETER;
    snprintf(command, sizeof command, "/x %s", product);
    write_log(log, product, name, version, ERROR_SUCCESS, command);
    return ERROR_SUCCESS;
}

/* Handles: 1-based slots that keep the package path a handle stands for. */
static char handles[64][4096];

static unsigned int open_handle(const char *package, void **handle)
{
    *handle = NULL;
    if (access(package, R_OK) != 0)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    for (long i = 0; i < 64; i++)
        if (!handles[i][0]) {
            snprintf(handles[i], sizeof handles[i], "%s", package);
            *handle = (void *)(i + 1);
            return ERROR_SUCCESS;
        }
    return ERROR_INVALID_HANDLE;
}

static const char *handle_package(void *handle)
{
    long i = (long)handle - 1;
    return i >= 0 && i < 64 && handles[i][0] ? handles[i] : NULL;
}

unsigned int MsiOpenPackage(const char *package, void **handle) { return open_handle(package, handle); }

unsigned int MsiOpenPackageEx(const char *package, unsigned int options, void **handle) { return open_handle(package, handle); }

unsigned int MsiOpenProduct(const char *product, void **handle)
{
    char dir[4096], package[4096];
    uninstall_dir(dir, sizeof dir, product);
    *handle = NULL;
    if (!read_value(dir, "LocalPackage", package, sizeof package))
        return ERROR_UNKNOWN_PRODUCT;
    return open_handle(package, handle);
}

unsigned int MsiCloseHandle(void *handle)
{
    long i = (long)handle - 1;
    if (handle == NULL)
        return ERROR_SUCCESS;
    if (!handle_package(handle))
        return ERROR_INVALID_HANDLE;
    handles[i][0] = 0;
    return ERROR_SUCCESS;
}

unsigned int MsiGetProductProperty(void *handle, const char *property, char *buf, int *len)
{
    char value[4096];
    const char *package = handle_package(handle);
    if (!package)
        return ERROR_INVALID_HANDLE;
    if (!package_property(package, property, value, sizeof value))
        value[0] = 0;
    return give(value, buf, len);
}

int MsiSetInternalUI(unsigned int level, void *window)
{
    int previous = ui_level;
    if (level != 0)
        ui_level = (int)(level & 0xf);
    return previous;
}

unsigned int MsiEnableLog(int mode, const char *file, int attributes)
{
    snprintf(log_file, sizeof log_file, "%s", file ? file : "");
    return ERROR_SUCCESS;
}

int MsiQueryProductState(const char *product)
{
    char dir[4096], name[1024];
    uninstall_dir(dir, sizeof dir, product);
    return read_value(dir, "DisplayName", name, sizeof name) ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
}

unsigned int MsiEnumRelatedProducts(const char *upgrade_code, unsigned int reserved, unsigned int index, char *product)
{
    char root[4096], dir[8192], code[256];
    uninstall_dir(root, sizeof root, NULL);
    DIR *d = opendir(root);
    if (!d)
        return ERROR_NO_MORE_ITEMS;
    struct dirent *e;
    unsigned int seen = 0;
    unsigned int result = ERROR_NO_MORE_ITEMS;
    while ((e = readdir(d)) != NULL) {
        if (e->d_name[0] == '.')
            continue;
        snprintf(dir, sizeof dir, "%s/%s", root, e->d_name);
        if (read_value(dir, "UpgradeCode", code, sizeof code) && strcasecmp(code, upgrade_code) == 0 && seen++ == index) {
            /* The key's folder name is lower case; product codes are given back in upper case, as Windows does. */
            for (int i = 0; e->d_name[i] && i < 38; i++)
                product[i] = (char)toupper((unsigned char)e->d_name[i]);
            product[strlen(e->d_name) < 38 ? strlen(e->d_name) : 38] = 0;
            result = ERROR_SUCCESS;
            break;
        }
    }
    closedir(d);
    return result;
}

unsigned int MsiGetProductInfo(const char *product, const char *property, char *buf, int *len)
{
    char dir[4096], value[4096];
    const char *name = property;
    uninstall_dir(dir, sizeof dir, product);
    if (!read_value(dir, "DisplayName", value, sizeof value))
        return ERROR_UNKNOWN_PRODUCT;
    if (strcmp(property, "VersionString") == 0)
        name = "DisplayVersion";
    else if (strcmp(property, "ProductName") == 0 || strcmp(property, "InstalledProductName") == 0)
        name = "DisplayName";
    if (!read_value(dir, name, value, sizeof value))
        return ERROR_UNKNOWN_PROPERTY;
    return give(value, buf, len);
}

unsigned int MsiInstallProduct(const char *package, const char *command_line)
{
    return install(package, command_line, log_file);
}

unsigned int MsiConfigureProduct(const char *product, int level, int state)
{
    if (state == INSTALLSTATE_ABSENT)
        return uninstall(product, log_file);
    return MsiQueryProductState(product) == INSTALLSTATE_DEFAULT ? ERROR_SUCCESS : ERROR_UNKNOWN_PRODUCT;
}

unsigned int MsiConfigureProductEx(const char *product, int level, int state, const char *command_line)
{
    return MsiConfigureProduct(product, level, state);
}

/* A patch is applied when its file is there; nothing records it. */
unsigned int MsiApplyPatch(const char *patch, const char *package, int type, const char *command_line)
{
    return patch && access(patch, R_OK) == 0 ? ERROR_SUCCESS : ERROR_PATCH_PACKAGE_OPEN_FAILED;
}

unsigned int MsiApplyMultiplePatches(const char *patches, const char *product, const char *properties)
{
    char list[8192];
    snprintf(list, sizeof list, "%s", patches ? patches : "");
    for (char *patch = strtok(list, ";"); patch; patch = strtok(NULL, ";"))
        if (MsiApplyPatch(patch, NULL, 0, properties) != ERROR_SUCCESS)
            return ERROR_PATCH_PACKAGE_OPEN_FAILED;
    return ERROR_SUCCESS;
}

#ifdef MSIEXEC
/* msiexec /i package | /x {ProductCode}  [/lv log] [/quiet | /passive] [PROPERTY=value ...] */
int main(int argc, char **argv)
{
    const char *package = NULL, *product = NULL, *log = NULL;
    char command[8192] = "";
    for (int i = 1; i < argc; i++) {
        strncat(command, argv[i], sizeof command - strlen(command) - 2);
        strcat(command, " ");
        if (strcasecmp(argv[i], "/i") == 0 && i + 1 < argc)
            package = argv[i + 1];
        else if (strcasecmp(argv[i], "/x") == 0 && i + 1 < argc)
            product = argv[i + 1];
        else if (strncasecmp(argv[i], "/l", 2) == 0 && i + 1 < argc)
            log = argv[i + 1];
    }
    if (package) {
        unsigned int status = install(package, command, log);
        if (status != ERROR_SUCCESS)
            write_log(log, package, "", "", status, command);
        /* A process's exit status keeps only the low 8 bits of the Windows Installer code here. */
        return (int)status;
    }
    if (product)
        return (int)uninstall(product, log);
    fprintf(stderr, "usage: msiexec /i package | /x {ProductCode} [/lv log] [/quiet] [PROPERTY=value ...]\n");
    return 1639; /* ERROR_INVALID_COMMAND_LINE */
}
#endif
