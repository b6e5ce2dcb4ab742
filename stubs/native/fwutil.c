/* Stand-in for the printer maker's firmware utility library (fwutil.dll, a device's library) on
   machines without the device software. It knows the printers listed in fwutil-data.txt beside it
   ("port or printer name=firmware level"): an unknown printer is offline. Exports as the bridge
   declares them: cdecl, ANSI strings, a 4096-byte output buffer. Built as an ELF shared object
   whose bytes 0x3C-0x3F are zeroed after linking (the Linux loader ignores them) so that the
   collector's PE-machine reader picks the default bridge. */
#include "standin.h"

typedef struct { char *name, *firmware; } known_printer;
static known_printer *printers;
static int printer_count, loaded;

static void add_printer(const char *section, const char *key, const char *value)
{
    (void)section;
    printers = realloc(printers, (printer_count + 1) * sizeof *printers);
    printers[printer_count].name = strdup(key);
    printers[printer_count++].firmware = strdup(value);
}

static const char *firmware_of(const char *printer, const char *port)
{
    char path[4096];
    if (!loaded) {
        loaded = 1;
        standin_data_path((const void *)firmware_of, "fwutil-data.txt", path, sizeof path);
        standin_load(path, add_printer);
    }
    for (int i = 0; i < printer_count; i++)
        if (strcasecmp(printers[i].name, port) == 0 || strcasecmp(printers[i].name, printer) == 0)
            return printers[i].firmware;
    return NULL;
}

int InitializeFWUtil(const char *application)
{
    (void)application;
    return 1;
}

int ReleaseFWUtil(void)
{
    return 1;
}

int CheckPrinterOnline(const char *printer, const char *driver, const char *port, const char *prefix)
{
    (void)driver;
    (void)prefix;
    return firmware_of(printer, port) != NULL;
}

int GetFWLevel(const char *printer, const char *driver, const char *port, const char *prefix, char *output)
{
    const char *firmware = firmware_of(printer, port);
    (void)driver;
    (void)prefix;
    if (!firmware)
        return 1;
    snprintf(output, 4096, "%s", firmware);
    return 0;
}
