/* Stand-in for the Windows print spooler (winspool.drv) on machines that have none. Mono loads it
   for DllImport("winspool.drv") as libwinspool.drv.so. The queues, their PRINTER_INFO_2 fields
   and their driver data come from spooler-data.txt beside this library; the calls follow
   Windows' protocol: size probes, records followed by their strings in the caller's buffer, and
   Windows error codes in errno, where Mono reads the last error. */
#include "standin.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_INVALID_PRINTER_NAME 1801
#define REG_SZ 1
#define REG_DWORD 4
#define REG_MULTI_SZ 7

typedef struct {
    char16_t *text[7];                  /* pServerName .. pLocation */
    void *pDevMode;
    char16_t *more_text[4];             /* pSepFile .. pParameters */
    void *pSecurityDescriptor;
    uint32_t number[8];                 /* Attributes .. AveragePPM */
} PRINTER_INFO_2W;

static const char *text_names[11] = { "ServerName", "PrinterName", "ShareName", "PortName", "DriverName",
    "Comment", "Location", "SepFile", "PrintProcessor", "Datatype", "Parameters" };
static const char *number_names[8] = { "Attributes", "Priority", "DefaultPriority", "StartTime",
    "UntilTime", "Status", "Jobs", "AveragePPM" };

typedef struct { char *key, *name, *value; } driver_value;
typedef struct {
    char *text[11];
    uint32_t number[8];
    driver_value *values;
    int value_count;
} queue;

static queue *queues;
static int queue_count;

/* "[queue name]" opens a queue; "Field=value" sets a PRINTER_INFO_2 field; "Key\Name=type:value"
   adds driver data under Key (types sz, dword, multi_sz with '|' between strings). */
static void add_entry(const char *section, const char *key, const char *value)
{
    queue *q;
    const char *slash = strrchr(key, '\\');
    if (queue_count == 0 || strcmp(queues[queue_count - 1].text[1], section) != 0) {
        queues = realloc(queues, (queue_count + 1) * sizeof *queues);
        memset(&queues[queue_count], 0, sizeof *queues);
        queues[queue_count++].text[1] = strdup(section);
    }
    q = &queues[queue_count - 1];
    if (slash) {
        q->values = realloc(q->values, (q->value_count + 1) * sizeof *q->values);
        q->values[q->value_count].key = strndup(key, slash - key);
        q->values[q->value_count].name = strdup(slash + 1);
        q->values[q->value_count++].value = strdup(value);
        return;
    }
    for (int i = 0; i < 11; i++)
        if (strcmp(key, text_names[i]) == 0)
            q->text[i] = strdup(value);
    for (int i = 0; i < 8; i++)
        if (strcmp(key, number_names[i]) == 0)
            q->number[i] = (uint32_t)strtoul(value, NULL, 0);
}

static void read_data(void)
{
    char path[4096];
    standin_data_path((const void *)read_data, "spooler-data.txt", path, sizeof path);
    standin_load(path, add_entry);
}

static void load(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, read_data);
}

static queue *find_handle(void *handle)
{
    intptr_t index = (intptr_t)handle - 1;
    load();
    return index >= 0 && index < queue_count ? &queues[index] : NULL;
}

/* Bytes a record needs, strings included; empty fields are NULL pointers, as Windows leaves them. */
static size_t record_size(const queue *q)
{
    size_t size = sizeof(PRINTER_INFO_2W);
    for (int i = 0; i < 11; i++)
        if (q->text[i] && q->text[i][0])
            size += standin_to_utf16(q->text[i], NULL) * sizeof(char16_t);
    return size;
}

static void write_record(const queue *q, PRINTER_INFO_2W *record, char **strings)
{
    memset(record, 0, sizeof *record);
    for (int i = 0; i < 11; i++) {
        char16_t **field = i < 7 ? &record->text[i] : &record->more_text[i - 7];
        if (!q->text[i] || !q->text[i][0])
            continue;
        *field = (char16_t *)*strings;
        *strings += standin_to_utf16(q->text[i], *field) * sizeof(char16_t);
    }
    memcpy(record->number, q->number, sizeof record->number);
}

int EnumPrintersW(uint32_t flags, const char16_t *name, uint32_t level, uint8_t *buffer, uint32_t size,
    uint32_t *needed, uint32_t *returned)
{
    size_t total = 0;
    char *strings;
    load();
    *returned = 0;
    if (level != 2) {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    for (int i = 0; i < queue_count; i++)
        total += record_size(&queues[i]);
    *needed = (uint32_t)total;
    if (size < total) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strings = (char *)buffer + queue_count * sizeof(PRINTER_INFO_2W);
    for (int i = 0; i < queue_count; i++)
        write_record(&queues[i], (PRINTER_INFO_2W *)buffer + i, &strings);
    *returned = (uint32_t)queue_count;
    return 1;
}

int OpenPrinterW(const char16_t *name, void **handle, void *defaults)
{
    char *text = standin_to_utf8(name);
    load();
    *handle = NULL;
    for (int i = 0; i < queue_count && !*handle; i++)
        if (strcasecmp(queues[i].text[1], text) == 0)
            *handle = (void *)(intptr_t)(i + 1);
    free(text);
    if (!*handle)
        errno = ERROR_INVALID_PRINTER_NAME;
    return *handle != NULL;
}

int GetPrinterW(void *handle, uint32_t level, uint8_t *buffer, uint32_t size, uint32_t *needed)
{
    queue *q = find_handle(handle);
    char *strings;
    if (!q) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (level != 2) {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    *needed = (uint32_t)record_size(q);
    if (size < *needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strings = (char *)buffer + sizeof(PRINTER_INFO_2W);
    write_record(q, (PRINTER_INFO_2W *)buffer, &strings);
    return 1;
}

int ClosePrinter(void *handle)
{
    if (!find_handle(handle)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

uint32_t GetPrinterDataExW(void *handle, const char16_t *key_name, const char16_t *value_name, uint32_t *type,
    uint8_t *data, uint32_t size, uint32_t *needed)
{
    queue *q = find_handle(handle);
    char *key = standin_to_utf8(key_name), *name = standin_to_utf8(value_name);
    driver_value *found = NULL;
    uint8_t bytes[4096];
    size_t length = 0;
    for (int i = 0; q && i < q->value_count && !found; i++)
        if (strcasecmp(q->values[i].key, key) == 0 && strcasecmp(q->values[i].name, name) == 0)
            found = &q->values[i];
    free(key);
    free(name);
    if (!q)
        return ERROR_INVALID_HANDLE;
    if (!found)
        return ERROR_FILE_NOT_FOUND;

    if (strncmp(found->value, "dword:", 6) == 0) {
        uint32_t number = (uint32_t)strtoul(found->value + 6, NULL, 0);
        *type = REG_DWORD;
        memcpy(bytes, &number, length = 4);
    } else if (strncmp(found->value, "multi_sz:", 9) == 0) {
        char *list = strdup(found->value + 9), *rest = list, *item;
        *type = REG_MULTI_SZ;
        while ((item = strsep(&rest, "|")) != NULL)
            length += standin_to_utf16(item, (char16_t *)(bytes + length)) * sizeof(char16_t);
        ((char16_t *)(bytes + length))[0] = 0;
        length += sizeof(char16_t);
        free(list);
    } else {
        *type = REG_SZ;
        length = standin_to_utf16(found->value + (strncmp(found->value, "sz:", 3) == 0 ? 3 : 0), (char16_t *)bytes) * sizeof(char16_t);
    }
    *needed = (uint32_t)length;
    if (size < length || !data)
        return ERROR_MORE_DATA;
    memcpy(data, bytes, length);
    return 0;
}
