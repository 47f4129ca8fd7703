/* Stand-in for Windows' device manager (setupapi.dll) and the user32.dll calls of FlipControlPTP,
   built as libsetupapi.so and libuser32.so, with only the functions that the programs call. The
   machine is the text file that STANDIN_MACHINE names, read at each call: a device a line,
   "{class GUID} flag hardware-IDs" (flag 1 enabled, 0 disabled), and "mode slate" or "mode laptop". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define GUID_LENGTH 38
#define DIF_PROPERTYCHANGE 0x12

/* A device's DevInst is the offset of its line in the machine file. */
typedef struct { uint32_t cbSize; unsigned char ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize, InstallFunction, StateChange, Scope, HwProfile; } SP_PROPCHANGE_PARAMS;
typedef struct { char guid[GUID_LENGTH + 1]; uint32_t stateChange; } DEVICE_SET;

static char *load(long *size)
{
    FILE *f = getenv("STANDIN_MACHINE") ? fopen(getenv("STANDIN_MACHINE"), "rb") : NULL;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    char *text = calloc(*size + 1, 1);
    rewind(f);
    *size = fread(text, 1, *size, f);
    fclose(f);
    return text;
}

void *SetupDiGetClassDevsW(const unsigned char *g, const void *enumerator, void *hwndParent, uint32_t flags)
{
    DEVICE_SET *set = calloc(1, sizeof *set);
    sprintf(set->guid, "{%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g[3], g[2], g[1], g[0],
            g[5], g[4], g[7], g[6], g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
    return set;
}

int SetupDiEnumDeviceInfo(DEVICE_SET *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    long size;
    char *text = load(&size), *line = text;
    for (; line && *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL)
        if (strncasecmp(line, set->guid, GUID_LENGTH) == 0 && index-- == 0)
            break;
    if (line && *line)
        data->DevInst = line - text;
    free(text);
    return line && *line;
}

/* The IDs come as a REG_MULTI_SZ (7): UTF-16, each ended by a null, the list by another. */
int SetupDiGetDeviceRegistryPropertyW(DEVICE_SET *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type,
                                      uint16_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    long size;
    char *text = load(&size);
    uint32_t count = 0;
    for (char *c = text + data->DevInst + GUID_LENGTH + 3; *c && *c != '\n' && *c != '\r' && count < bufferSize / 2 - 2; c++)
        if (*c != ' ')
            buffer[count++] = *c;
        else if (count > 0 && buffer[count - 1] != 0)
            buffer[count++] = 0;
    buffer[count++] = 0;
    buffer[count++] = 0;
    free(text);
    *type = 7;
    *requiredSize = count * 2;
    return property == 1;
}

int SetupDiSetClassInstallParamsW(DEVICE_SET *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params, uint32_t size)
{
    set->stateChange = params->StateChange;
    return params->InstallFunction == DIF_PROPERTYCHANGE;
}

/* DICS_ENABLE (1) writes the flag 1, DICS_DISABLE 0. */
int SetupDiCallClassInstaller(uint32_t installFunction, DEVICE_SET *set, SP_DEVINFO_DATA *data)
{
    long size;
    char *text = load(&size);
    FILE *f = text && installFunction == DIF_PROPERTYCHANGE ? fopen(getenv("STANDIN_MACHINE"), "wb") : NULL;
    if (f)
    {
        text[data->DevInst + GUID_LENGTH + 1] = set->stateChange == 1 ? '1' : '0';
        fwrite(text, 1, size, f);
        fclose(f);
    }
    free(text);
    return f != NULL;
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    free(set);
    return 1;
}

/* Like Windows, SM_CONVERTIBLESLATEMODE (0x2003) reads 0 in slate mode. */
int GetSystemMetrics(int index)
{
    long size;
    char *text = load(&size);
    char *mode = text ? strstr(text, "\nmode ") : NULL;
    int laptop = !(mode && strncmp(mode + 6, "slate", 5) == 0);
    free(text);
    return index == 0x2003 ? laptop : 0;
}

void *RegisterSuspendResumeNotification(void *recipient, int flags)
{
    return (void *)1;
}
