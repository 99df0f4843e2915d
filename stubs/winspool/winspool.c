/* Заглушка (stand-in) спулера печати Windows (winspool.drv) поверх CUPS: только функции, которые
 * импортирует RawPrinterHelper. Задание уходит в очередь CUPS «сырыми» байтами (CUPS_FORMAT_RAW).
 * Собирается как libwinspool.drv.so рядом с KioskLauncher.exe — так Mono находит winspool.drv. */
#include <cups/cups.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    const char *pDocName;
    const char *pOutputFile;
    const char *pDataType;
} DOCINFOA;

typedef struct
{
    char name[256];
    int job;
} Printer;

int GetDefaultPrinter(char *buffer, int *size)
{
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, NULL, NULL);
    if (dest == NULL)
    {
        errno = ENOENT;
        return 0;
    }
    int need = (int)strlen(dest->name) + 1;
    int ok = need <= *size;
    if (ok)
        memcpy(buffer, dest->name, need);
    *size = need;
    cupsFreeDests(1, dest);
    if (!ok)
        errno = ENOBUFS;
    return ok;
}

int OpenPrinterA(const char *name, Printer **handle, void *defaults)
{
    cups_dest_t *dest = name != NULL && strlen(name) < sizeof((*handle)->name)
        ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (dest == NULL)
    {
        *handle = NULL;
        errno = ENOENT;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(Printer));
    strcpy((*handle)->name, name);
    return 1;
}

int StartDocPrinterA(Printer *printer, int level, DOCINFOA *info)
{
    const char *title = info->pDocName != NULL ? info->pDocName : "RAW";
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
    if (printer->job == 0)
        return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, printer->name, printer->job, 0);
        printer->job = 0;
        return 0;
    }
    return printer->job;
}

int StartPagePrinter(Printer *printer)
{
    return printer->job != 0;
}

int EndPagePrinter(Printer *printer)
{
    return printer->job != 0;
}

int WritePrinter(Printer *printer, const char *bytes, int count, int *written)
{
    *written = 0;
    if (printer->job == 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(Printer *printer)
{
    if (printer->job == 0)
        return 0;
    printer->job = 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}

int ClosePrinter(Printer *printer)
{
    free(printer);
    return 1;
}
