/*
 * Stand-in for the native powerline adapter library (built as libLeaAdapter64.so). It touches no
 * device: LEAInitialize reads a network description from the file that LEA_NETWORK names, and every
 * other call answers from it. One entry a line, fields split by white space, '#' starts a comment:
 *   eth <ethernet-mac> <name>
 *   plc <ethernet-mac> <plc-mac> local|remote <firmware> <pib> <product>
 *   rate <plc-mac> <peer-plc-mac> <tx-mbit> <rx-mbit>
 * Every buffer and string handed back is malloc'd: the caller frees it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define VERSION_MAJOR 1
#define VERSION_MINOR 4
#define VERSION_PATCH 2

/* LEAEthernetDevice (mac, name), LEAPlcVersion (firmware, pib) and LEAPlcInfo (mac, product) alike. */
typedef struct { char *first; char *second; } LEAStrings;
typedef struct { char *mac; int tx; int rx; } LEAPlcPhyRate;

/* One line of the network file: its fields, all kept as text. */
typedef struct { char *field[7]; int count; } entry;

static entry *entries;
static size_t entryCount;
static int loaded;

static void drop(void)
{
    for (size_t i = 0; i < entryCount; i++)
        for (int f = 0; f < entries[i].count; f++)
            free(entries[i].field[f]);
    free(entries);
    entries = NULL;
    entryCount = 0;
    loaded = 0;
}

static int number(const char *text)
{
    char *end;
    strtol(text, &end, 10);
    return *text && !*end;
}

/* Whether a line's fields make one of the three entries. */
static int valid(const entry *e)
{
    const char *kind = e->field[0];
    if (!strcmp(kind, "eth"))
        return 3 == e->count;
    if (!strcmp(kind, "plc"))
        return 7 == e->count && (!strcmp(e->field[3], "local") || !strcmp(e->field[3], "remote"));
    if (!strcmp(kind, "rate"))
        return 5 == e->count && number(e->field[3]) && number(e->field[4]);
    return 0;
}

int LEAInitialize(void)
{
    drop();
    const char *path = getenv("LEA_NETWORK");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return 0;
    char line[1024];
    int ok = 1;
    while (fgets(line, sizeof line, file))
    {
        char *comment = strchr(line, '#');
        if (comment)
            *comment = '\0';
        entry e = { { NULL }, 0 };
        for (char *word = strtok(line, " \t\r\n"); word; word = strtok(NULL, " \t\r\n"))
        {
            if (e.count < 7)
                e.field[e.count] = word;
            e.count++;
        }
        if (!e.count)
            continue;
        if (!(ok = valid(&e)))
            break;
        entries = realloc(entries, (entryCount + 1) * sizeof(entry));
        for (int f = 0; f < e.count; f++)
            e.field[f] = strdup(e.field[f]);
        entries[entryCount++] = e;
    }
    fclose(file);
    if (!ok)
    {
        drop();
        return 0;
    }
    loaded = 1;
    return 1;
}

int LEACleanup(void)
{
    if (!loaded)
        return 0;
    drop();
    return 1;
}

int LEAGetStringVersion(char **version)
{
    char text[32];
    snprintf(text, sizeof text, "%d.%d.%d", VERSION_MAJOR, VERSION_MINOR, VERSION_PATCH);
    *version = strdup(text);
    return 1;
}

int LEAGetVersion(void)
{
    return (VERSION_MAJOR << 16) | (VERSION_MINOR << 8) | VERSION_PATCH;
}

static int is(const entry *e, const char *kind)
{
    return !strcmp(e->field[0], kind);
}

/* The plc entry of plcMac under ethernetMac, or NULL. */
static entry *plc(const char *ethernetMac, const char *plcMac)
{
    for (size_t i = 0; i < entryCount; i++)
        if (is(&entries[i], "plc") && !strcasecmp(entries[i].field[1], ethernetMac)
            && !strcasecmp(entries[i].field[2], plcMac))
            return &entries[i];
    return NULL;
}

int LEAGetLocalDevices(LEAStrings **devices, uint64_t *count)
{
    *count = 0;
    *devices = malloc((entryCount + 1) * sizeof(LEAStrings));
    for (size_t i = 0; i < entryCount; i++)
        if (is(&entries[i], "eth"))
        {
            LEAStrings device = { strdup(entries[i].field[1]), strdup(entries[i].field[2]) };
            (*devices)[(*count)++] = device;
        }
    return 1;
}

int LEAGetPlcMacAddresses(const char *ethernetMac, int localOnly, char ***plcMacs, uint64_t *count)
{
    *count = 0;
    *plcMacs = malloc((entryCount + 1) * sizeof(char *));
    for (size_t i = 0; i < entryCount; i++)
        if (is(&entries[i], "plc") && !strcasecmp(entries[i].field[1], ethernetMac)
            && (!localOnly || !strcmp(entries[i].field[3], "local")))
            (*plcMacs)[(*count)++] = strdup(entries[i].field[2]);
    return 1;
}

/* Two fields of a listed plc's entry; 0 when it is not listed under ethernetMac. */
static int plcFields(const char *ethernetMac, const char *plcMac, int first, int second, LEAStrings **out)
{
    entry *e = plc(ethernetMac, plcMac);
    if (!e)
        return 0;
    *out = malloc(sizeof(LEAStrings));
    (*out)->first = strdup(e->field[first]);
    (*out)->second = strdup(e->field[second]);
    return 1;
}

int LEAGetPlcVersionInformation(const char *ethernetMac, const char *plcMac, LEAStrings **version)
{
    return plcFields(ethernetMac, plcMac, 4, 5, version);
}

int LEAGetPlcInfoInformation(const char *ethernetMac, const char *plcMac, LEAStrings **info)
{
    return plcFields(ethernetMac, plcMac, 2, 6, info);
}

int LEAGetPlcPhyRateInformation(const char *ethernetMac, const char *plcMac, LEAPlcPhyRate **phyRates, uint64_t *count)
{
    if (!plc(ethernetMac, plcMac))
        return 0;
    *count = 0;
    *phyRates = malloc((entryCount + 1) * sizeof(LEAPlcPhyRate));
    for (size_t i = 0; i < entryCount; i++)
        if (is(&entries[i], "rate") && !strcasecmp(entries[i].field[1], plcMac))
        {
            LEAPlcPhyRate rate = { strdup(entries[i].field[2]), atoi(entries[i].field[3]), atoi(entries[i].field[4]) };
            (*phyRates)[(*count)++] = rate;
        }
    return 1;
}

/* Cleans a path as text: repeated '/' collapse, '.' parts drop, a 'dir/..' pair goes. */
int LEACleanPath(const char *path, char **resolved)
{
    size_t length = strlen(path);
    char *copy = strdup(path);
    char **parts = malloc((length / 2 + 1) * sizeof(char *));
    size_t count = 0;
    for (char *part = strtok(copy, "/"); part; part = strtok(NULL, "/"))
    {
        if (!strcmp(part, "."))
            continue;
        if (!strcmp(part, "..") && count && strcmp(parts[count - 1], ".."))
            count--;
        else
            parts[count++] = part;
    }
    char *out = malloc(length + 2);
    strcpy(out, '/' == path[0] ? "/" : "");
    for (size_t i = 0; i < count; i++)
    {
        if (i)
            strcat(out, "/");
        strcat(out, parts[i]);
    }
    if (!*out)
        strcpy(out, ".");
    free(parts);
    free(copy);
    *resolved = out;
    return 1;
}

int LEARebootWithPlcMac(const char *ethernetMac, const char *plcMac)
{
    return NULL != plc(ethernetMac, plcMac);
}

int LEAResetWithPlcMac(const char *ethernetMac, const char *plcMac)
{
    return NULL != plc(ethernetMac, plcMac);
}

static int readable(const char *path)
{
    FILE *file = fopen(path, "rb");
    if (file)
        fclose(file);
    return NULL != file;
}

static char *fileName(const char *path)
{
    const char *slash = strrchr(path, '/');
    return strdup(slash ? slash + 1 : path);
}

int LEAUpgradeWithPlcMac(const char *firmware, const char *pib, const char *ethernetMac, const char *plcMac, int *result)
{
    entry *e = plc(ethernetMac, plcMac);
    if (!e || !readable(firmware) || !readable(pib))
        return 0;
    free(e->field[4]);
    free(e->field[5]);
    e->field[4] = fileName(firmware);
    e->field[5] = fileName(pib);
    *result = 0; /* Success */
    return 1;
}
