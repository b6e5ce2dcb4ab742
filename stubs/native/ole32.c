/* Stand-in for the Windows bidi COM server on machines that have none: ole32's CoCreateInstance
   for CLSID_BidiSpl returns an IBidiSpl2 object that answers from bidi-data.txt beside this library
   ("[device]" sections of "schema=BIDI_TYPE:value" lines). As the spooler does, it binds only with
   BIDI_ACCESS_USER or BIDI_ACCESS_ADMINISTRATOR and answers only requests in the bidi namespace.
   Mono loads it as libole32.so. BSTRs follow Mono's layout: a malloc'd block whose first 4 bytes
   hold the byte length, the pointer just after them. */
#include "standin.h"

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_HANDLE ((int32_t)0x80070006)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_NOT_FOUND ((int32_t)0x80070490)            /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */
#define E_INVALID_PRINTER_NAME ((int32_t)0x80070709) /* HRESULT_FROM_WIN32(ERROR_INVALID_PRINTER_NAME) */
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)
#define BIDI_NAMESPACE "http://schemas.microsoft.com/windows/2005/03/printing/bidi"

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
static const GUID CLSID_BidiSpl = { 0x2A614240, 0xA4C5, 0x4C33, { 0xBD, 0x87, 0x1B, 0xC7, 0x09, 0x33, 0x16, 0x39 } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_IBidiSpl2 = { 0x0E8F51B8, 0x8273, 0x4906, { 0x8E, 0x7B, 0xBE, 0x45, 0x3F, 0xFD, 0x2E, 0x2B } };

typedef struct { char *device, *schema, *type, *value; } bidi_value;
static bidi_value *values;
static int value_count;

typedef struct bidi_object bidi_object;
typedef struct {
    int32_t (*QueryInterface)(bidi_object *self, const GUID *iid, void **result);
    uint32_t (*AddRef)(bidi_object *self);
    uint32_t (*Release)(bidi_object *self);
    int32_t (*BindDevice)(bidi_object *self, const char16_t *device, uint32_t access);
    int32_t (*UnbindDevice)(bidi_object *self);
    int32_t (*SendRecvXMLString)(bidi_object *self, const char16_t *request, char16_t **response);
} bidi_vtable;
struct bidi_object {
    const bidi_vtable *vtable;
    uint32_t references;
    char *device;
};

static void add_value(const char *section, const char *key, const char *value)
{
    const char *colon = strchr(value, ':');
    values = realloc(values, (value_count + 1) * sizeof *values);
    values[value_count].device = strdup(section);
    values[value_count].schema = strdup(key);
    values[value_count].type = colon ? strndup(value, colon - value) : strdup("BIDI_STRING");
    values[value_count++].value = strdup(colon ? colon + 1 : value);
}

static void read_data(void)
{
    char path[4096];
    standin_data_path((const void *)read_data, "bidi-data.txt", path, sizeof path);
    standin_load(path, add_value);
}

static void load(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, read_data);
}

/* A device is named by its queue name, alone or as \\server\queue. */
static const char *find_device(const char *name)
{
    const char *tail = strrchr(name, '\\');
    for (int i = 0; i < value_count; i++)
        if (strcasecmp(values[i].device, name) == 0 || (name[0] == '\\' && tail && strcasecmp(values[i].device, tail + 1) == 0))
            return values[i].device;
    return NULL;
}

static char16_t *make_bstr(const char *text)
{
    size_t units = standin_to_utf16(text, NULL);
    uint8_t *block = malloc(4 + units * sizeof(char16_t));
    uint32_t bytes = (uint32_t)((units - 1) * sizeof(char16_t));
    memcpy(block, &bytes, 4);
    standin_to_utf16(text, (char16_t *)(block + 4));
    return (char16_t *)(block + 4);
}

static int32_t query_interface(bidi_object *self, const GUID *iid, void **result)
{
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) != 0 && memcmp(iid, &IID_IBidiSpl2, sizeof *iid) != 0) {
        *result = NULL;
        return E_NOINTERFACE;
    }
    self->references++;
    *result = self;
    return S_OK;
}

static uint32_t add_ref(bidi_object *self) { return ++self->references; }

static uint32_t release(bidi_object *self)
{
    uint32_t left = --self->references;
    if (left == 0)
        free(self);
    return left;
}

static int32_t bind_device(bidi_object *self, const char16_t *device, uint32_t access)
{
    char *name;
    if (access != 1 && access != 2) /* BIDI_ACCESS_ADMINISTRATOR, BIDI_ACCESS_USER */
        return E_INVALIDARG;
    name = standin_to_utf8(device);
    load();
    self->device = (char *)find_device(name);
    free(name);
    return self->device ? S_OK : E_INVALID_PRINTER_NAME;
}

static int32_t unbind_device(bidi_object *self)
{
    self->device = NULL;
    return S_OK;
}

/* EnumSchema lists the bound device's schemas; Get answers one schema's value in a Schema element
   holding an element named after its BIDI type; a request outside the bidi namespace is refused and
   any other request is not implemented here. */
static int32_t send_recv_xml_string(bidi_object *self, const char16_t *request, char16_t **response)
{
    char *text = standin_to_utf8(request), *start, *answer;
    size_t size = 256;
    int32_t result = S_OK;
    *response = NULL;
    if (!self->device) {
        free(text);
        return E_HANDLE;
    }
    for (int i = 0; i < value_count; i++)
        size += strlen(values[i].schema) * 2 + strlen(values[i].value) + 64;
    answer = malloc(size);
    if (!strstr(text, "xmlns:bidi=\"" BIDI_NAMESPACE "\"")) {
        result = E_INVALIDARG;
    } else if (strstr(text, "EnumSchema")) {
        int used = snprintf(answer, size, "<bidi:EnumSchema xmlns:bidi=\"%s\"><Query schema=\"\\Printer\">", BIDI_NAMESPACE);
        for (int i = 0; i < value_count; i++)
            if (strcmp(values[i].device, self->device) == 0)
                used += snprintf(answer + used, size - used, "<Schema schema=\"%s\"/>", values[i].schema);
        snprintf(answer + used, size - used, "</Query></bidi:EnumSchema>");
    } else if (strstr(text, "Get") && (start = strstr(text, "schema=\"")) != NULL) {
        char *schema = strndup(start + 8, strcspn(start + 8, "\""));
        bidi_value *found = NULL;
        for (int i = 0; i < value_count && !found; i++)
            if (strcmp(values[i].device, self->device) == 0 && strcasecmp(values[i].schema, schema) == 0)
                found = &values[i];
        if (found) {
            snprintf(answer, size, "<bidi:Get xmlns:bidi=\"%s\"><Query schema=\"%s\"><Schema name=\"%s\"><%s>%s</%s></Schema></Query></bidi:Get>",
                BIDI_NAMESPACE, found->schema, found->schema, found->type, found->value, found->type);
        } else {
            result = E_NOT_FOUND;
        }
        free(schema);
    } else {
        result = E_NOTIMPL;
    }
    if (result == S_OK)
        *response = make_bstr(answer);
    free(answer);
    free(text);
    return result;
}

static const bidi_vtable vtable = { query_interface, add_ref, release, bind_device, unbind_device, send_recv_xml_string };

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    bidi_object *object;
    (void)outer;
    (void)context;
    *result = NULL;
    if (memcmp(clsid, &CLSID_BidiSpl, sizeof *clsid) != 0)
        return REGDB_E_CLASSNOTREG;
    object = calloc(1, sizeof *object);
    object->vtable = &vtable;
    object->references = 1;
    int32_t status = query_interface(object, iid, result);
    release(object);
    return status;
}
