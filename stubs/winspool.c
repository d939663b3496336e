/*
 * Stand-in for the Windows print spooler (winspool.drv) with the RedMon "Redirected Port" monitor,
 * for running VeltaZo under Mono on Linux. It is not the spooler: it keeps the state of a stand-in
 * machine in the folder that STUB_MACHINE names (see the README) and in Mono's registry folder
 * (MONO_REGISTRY_PATH), and exports only the calls that VeltaZo makes, with Windows' signatures.
 * A failure returns FALSE with the Win32 error in errno, where Mono reads the last error.
 *
 * Built as libwinspool.drv.so beside VeltaZo.exe: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct { WCHAR *pName; } PORT_INFO_1W;

typedef struct
{
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_ALREADY_EXISTS 1802
#define RPC_S_SERVER_UNAVAILABLE 1722

#define MAX_ENTRIES 256
#define NAME_SIZE 1024

static const char MonitorXcvName[] = ",XcvMonitor Redirected Port";
/* Mono keeps a key as a folder named in lower case; the port subkeys below keep their own case. */
static const char MonitorKey[] = "LocalMachine/system/currentcontrolset/control/print/monitors/redirected port";
static const char LegacyPortsValues[] = "LocalMachine/software/microsoft/windows nt/currentversion/ports/values.xml";
static int MonitorHandle;

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

static void machine_path(char *out, const char *name)
{
    const char *root = getenv("STUB_MACHINE");
    snprintf(out, NAME_SIZE, "%s/%s", root ? root : ".", name);
}

static void registry_path(char *out, const char *key, const char *name)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    snprintf(out, NAME_SIZE, "%s/%s%s%s", root ? root : ".", key, name ? "/" : "", name ? name : "");
}

/* UTF-8 to UTF-16; counts the units (without the terminator) and writes them when out is set. */
static size_t to_utf16(const char *s, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--) { c = (c << 6) | (*p++ & 0x3F); }
        if (c >= 0x10000)
        {
            if (out) { out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); }
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (out) { out[n] = (WCHAR)c; }
        n++;
    }
    if (out) { out[n] = 0; }
    return n;
}

/* UTF-16 (at most max units, up to a terminator) to UTF-8. */
static void to_utf8(const WCHAR *s, size_t max, char *out, size_t size)
{
    size_t n = 0;
    for (size_t i = 0; s && i < max && s[i] && n + 5 < size; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) { out[n++] = (char)c; }
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Reads a machine file as lines; returns the count, or -1 when the file is missing. */
static int read_lines(const char *name, char lines[][NAME_SIZE])
{
    char path[NAME_SIZE];
    machine_path(path, name);
    FILE *file = fopen(path, "r");
    if (!file) { return -1; }
    int count = 0;
    while (count < MAX_ENTRIES && fgets(lines[count], NAME_SIZE, file))
    {
        lines[count][strcspn(lines[count], "\r\n")] = 0;
        if (lines[count][0]) { count++; }
    }
    fclose(file);
    return count;
}

static void write_lines(const char *name, char lines[][NAME_SIZE], int count)
{
    char path[NAME_SIZE];
    machine_path(path, name);
    FILE *file = fopen(path, "w");
    if (!file) { return; }
    for (int i = 0; i < count; i++) { fprintf(file, "%s\n", lines[i]); }
    fclose(file);
}

/* The field-th tab-separated field of line, copied to out. */
static void field(const char *line, int field, char *out)
{
    for (; field > 0 && line; field--)
    {
        line = strchr(line, '\t');
        if (line) { line++; }
    }
    size_t length = line ? strcspn(line, "\t") : 0;
    memcpy(out, line ? line : "", length);
    out[length] = 0;
}

static int spooler_running(void)
{
    static char services[MAX_ENTRIES][NAME_SIZE];
    char name[NAME_SIZE], status[NAME_SIZE];
    int count = read_lines("services", services);
    for (int i = 0; i < count; i++)
    {
        field(services[i], 0, name);
        field(services[i], 3, status);
        if (strcasecmp(name, "Spooler") == 0) { return strcmp(status, "Running") == 0; }
    }
    return 0;
}

/* Copies the value names of the machine-wide port list (Mono's values.xml) into ports. */
static int legacy_ports(char ports[][NAME_SIZE], int count)
{
    static const char entities[][2][8] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    char path[NAME_SIZE], xml[65536];
    registry_path(path, LegacyPortsValues, NULL);
    FILE *file = fopen(path, "r");
    if (!file) { return count; }
    xml[fread(xml, 1, sizeof(xml) - 1, file)] = 0;
    fclose(file);
    for (char *p = strstr(xml, "<value name=\""); p && count < MAX_ENTRIES; p = strstr(p, "<value name=\""))
    {
        p += strlen("<value name=\"");
        int n = 0;
        while (*p && *p != '"' && n < NAME_SIZE - 1)
        {
            size_t k = 0;
            while (k < 5 && strncmp(p, entities[k][0], strlen(entities[k][0])) != 0) { k++; }
            ports[count][n++] = k < 5 ? entities[k][1][0] : *p;
            p += k < 5 ? strlen(entities[k][0]) : 1;
        }
        ports[count++][n] = 0;
    }
    return count;
}

/* Appends the names of RedMon's port subkeys, as they stand on disk, to ports. */
static int monitor_ports(char ports[][NAME_SIZE], int count)
{
    char path[NAME_SIZE];
    registry_path(path, MonitorKey, "ports");
    DIR *dir = opendir(path);
    struct dirent *entry;
    while (dir && count < MAX_ENTRIES && (entry = readdir(dir)) != NULL)
    {
        if (strcmp(entry->d_name, ".") != 0 && strcmp(entry->d_name, "..") != 0)
        {
            snprintf(ports[count++], NAME_SIZE, "%s", entry->d_name);
        }
    }
    if (dir) { closedir(dir); }
    return count;
}

/* The running spooler's port list. When the spooler has started again since it was last written,
 * it is loaded as the spooler loads it at start: the machine-wide list, then RedMon's ports. */
static int running_ports(char ports[][NAME_SIZE])
{
    int count = read_lines("Spooler.ports", ports);
    if (count >= 0) { return count; }

    count = monitor_ports(ports, legacy_ports(ports, 0));
    write_lines("Spooler.ports", ports, count);
    return count;
}

static int find_port(char ports[][NAME_SIZE], int count, const char *portName)
{
    for (int i = 0; i < count; i++)
    {
        if (strcasecmp(ports[i], portName) == 0) { return i; }
    }
    return -1;
}

/* RedMon's port subkey whose name matches portName ignoring case, copied to found (may be NULL). */
static int monitor_port(const char *portName, char *found)
{
    static char names[MAX_ENTRIES][NAME_SIZE];
    int index = find_port(names, monitor_ports(names, 0), portName);
    if (index >= 0 && found) { strcpy(found, names[index]); }
    return index >= 0;
}

static int remove_entry(const char *path, const struct stat *info, int flag, struct FTW *ftw)
{
    (void)info; (void)flag; (void)ftw;
    return remove(path);
}

BOOL OpenPrinterW(const WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    char name[NAME_SIZE], path[NAME_SIZE];
    struct stat info;
    if (!spooler_running()) { return fail(RPC_S_SERVER_UNAVAILABLE); }
    to_utf8(pPrinterName, NAME_SIZE, name, sizeof(name));
    registry_path(path, MonitorKey, NULL);
    if (strcmp(name, MonitorXcvName) != 0 || stat(path, &info) != 0) { return fail(ERROR_INVALID_PRINTER_NAME); }
    *phPrinter = &MonitorHandle;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    (void)hPrinter;
    return spooler_running() ? 1 : fail(RPC_S_SERVER_UNAVAILABLE);
}

BOOL XcvDataW(void *hXcv, const WCHAR *pszDataName, const void *pInputData, DWORD cbInputData,
              void *pOutputData, DWORD cbOutputData, DWORD *pcbOutputNeeded, DWORD *pdwStatus)
{
    (void)hXcv; (void)pOutputData; (void)cbOutputData;
    static char ports[MAX_ENTRIES + 1][NAME_SIZE];
    char command[NAME_SIZE], portName[NAME_SIZE], stored[NAME_SIZE], path[NAME_SIZE];
    if (!spooler_running()) { return fail(RPC_S_SERVER_UNAVAILABLE); }
    to_utf8(pszDataName, NAME_SIZE, command, sizeof(command));
    to_utf8((const WCHAR *)pInputData, cbInputData / 2, portName, sizeof(portName));
    *pcbOutputNeeded = 0;

    if (strcmp(command, "PortExists") == 0)
    {
        *pdwStatus = monitor_port(portName, NULL) ? ERROR_PRINTER_ALREADY_EXISTS : 0;
    }
    else if (strcmp(command, "AddPort") == 0)
    {
        int count = running_ports(ports);
        if (monitor_port(portName, NULL) || find_port(ports, count, portName) >= 0)
        {
            *pdwStatus = ERROR_ALREADY_EXISTS;
            return 1;
        }
        registry_path(path, MonitorKey, "ports");
        mkdir(path, 0755);
        snprintf(path + strlen(path), NAME_SIZE - strlen(path), "/%s", portName);
        mkdir(path, 0755);
        strcpy(ports[count], portName);
        write_lines("Spooler.ports", ports, count + 1);
        *pdwStatus = 0;
    }
    else if (strcmp(command, "DeletePort") == 0)
    {
        if (!monitor_port(portName, stored))
        {
            *pdwStatus = ERROR_INVALID_PARAMETER;
            return 1;
        }
        int count = running_ports(ports);
        registry_path(path, MonitorKey, "ports");
        snprintf(path + strlen(path), NAME_SIZE - strlen(path), "/%s", stored);
        nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
        int index = find_port(ports, count, portName);
        if (index >= 0)
        {
            memmove(ports[index], ports[index + 1], (size_t)(count - index - 1) * NAME_SIZE);
            write_lines("Spooler.ports", ports, count - 1);
        }
        *pdwStatus = 0;
    }
    else
    {
        *pdwStatus = ERROR_INVALID_PARAMETER;
    }
    return 1;
}

/* Fills the records and then their strings in the caller's buffer, as Windows does. */
BOOL EnumPortsW(const WCHAR *pName, DWORD Level, void *pPorts, DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)pName; (void)Level;
    static char ports[MAX_ENTRIES][NAME_SIZE];
    if (!spooler_running()) { return fail(RPC_S_SERVER_UNAVAILABLE); }
    int count = running_ports(ports);
    size_t needed = count * sizeof(PORT_INFO_1W);
    for (int i = 0; i < count; i++) { needed += (to_utf16(ports[i], NULL) + 1) * sizeof(WCHAR); }
    *pcbNeeded = (DWORD)needed;
    *pcReturned = 0;
    if (cbBuf < needed) { return fail(ERROR_INSUFFICIENT_BUFFER); }

    PORT_INFO_1W *records = pPorts;
    WCHAR *strings = (WCHAR *)(records + count);
    for (int i = 0; i < count; i++)
    {
        records[i].pName = strings;
        strings += to_utf16(ports[i], strings) + 1;
    }
    *pcReturned = (DWORD)count;
    return 1;
}

BOOL EnumPrintersW(DWORD Flags, const WCHAR *Name, DWORD Level, void *pPrinterEnum, DWORD cbBuf,
                   DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)Flags; (void)Name; (void)Level;
    static char printers[MAX_ENTRIES][NAME_SIZE];
    char fields[3][NAME_SIZE];
    if (!spooler_running()) { return fail(RPC_S_SERVER_UNAVAILABLE); }
    int count = read_lines("printers", printers);
    if (count < 0) { count = 0; }
    size_t needed = count * sizeof(PRINTER_INFO_2W);
    for (int i = 0; i < count; i++)
    {
        for (int f = 0; f < 3; f++)
        {
            field(printers[i], f, fields[f]);
            needed += (to_utf16(fields[f], NULL) + 1) * sizeof(WCHAR);
        }
    }
    *pcbNeeded = (DWORD)needed;
    *pcReturned = 0;
    if (cbBuf < needed) { return fail(ERROR_INSUFFICIENT_BUFFER); }

    PRINTER_INFO_2W *records = pPrinterEnum;
    WCHAR *strings = (WCHAR *)(records + count);
    memset(records, 0, count * sizeof(PRINTER_INFO_2W));
    for (int i = 0; i < count; i++)
    {
        WCHAR **targets[3] = { &records[i].pPrinterName, &records[i].pPortName, &records[i].pDriverName };
        for (int f = 0; f < 3; f++)
        {
            field(printers[i], f, fields[f]);
            *targets[f] = strings;
            strings += to_utf16(fields[f], strings) + 1;
        }
    }
    *pcReturned = (DWORD)count;
    return 1;
}
