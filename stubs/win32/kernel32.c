/*
 * Stand-in for kernel32.dll, for the entry points that BobsMethods.Win32 calls: the thread id,
 * the power status and the thread execution state (keeping the PC awake).
 *
 * The power status is read from Linux's /sys/class/power_supply: a machine without a battery
 * reports "no system battery" and, with no mains supply listed either, runs on mains as a desktop
 * PC does. The execution state is kept per thread and changes nothing on the machine (an idle
 * desktop here has no sleep timer to hold off).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdio.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>
#include "win32.h"

typedef struct
{
    BYTE ACLineStatus;
    BYTE BatteryFlag;
    BYTE BatteryLifePercent;
    BYTE SystemStatusFlag;
    DWORD BatteryLifeTime;
    DWORD BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

#define POWER_SUPPLY_DIR "/sys/class/power_supply"
#define ES_CONTINUOUS 0x80000000u

EXPORT DWORD GetCurrentThreadId(void)
{
    return (DWORD)syscall(SYS_gettid);
}

/* Reads the first line of /sys/class/power_supply/<supply>/<name>; false when absent. */
static int ReadSupplyValue(const char *supply, const char *name, char *value, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, POWER_SUPPLY_DIR "/%s/%s", supply, name);
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return 0;
    int ok = fgets(value, (int)size, f) != NULL;
    fclose(f);
    if (ok)
        value[strcspn(value, "\n")] = 0;
    return ok;
}

EXPORT BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    if (status == NULL)
    {
        SetLastError(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    int mainsFound = 0, mainsOnline = 0, batteryFound = 0, discharging = 0, percent = -1;
    char value[64];
    DIR *dir = opendir(POWER_SUPPLY_DIR);
    struct dirent *entry;
    while (dir != NULL && (entry = readdir(dir)) != NULL)
    {
        if (entry->d_name[0] == '.' || !ReadSupplyValue(entry->d_name, "type", value, sizeof value))
            continue;
        if (strcmp(value, "Mains") == 0)
        {
            mainsFound = 1;
            if (ReadSupplyValue(entry->d_name, "online", value, sizeof value) && strcmp(value, "1") == 0)
                mainsOnline = 1;
        }
        else if (strcmp(value, "Battery") == 0)
        {
            if (ReadSupplyValue(entry->d_name, "present", value, sizeof value) && strcmp(value, "0") == 0)
                continue;
            batteryFound = 1;
            if (ReadSupplyValue(entry->d_name, "status", value, sizeof value) && strcmp(value, "Discharging") == 0)
                discharging = 1;
            if (percent < 0 && ReadSupplyValue(entry->d_name, "capacity", value, sizeof value))
                sscanf(value, "%d", &percent);
        }
    }
    if (dir != NULL)
        closedir(dir);

    memset(status, 0, sizeof *status);
    status->ACLineStatus = mainsFound ? mainsOnline : !discharging;
    if (!batteryFound)
        status->BatteryFlag = 128;
    else
    {
        if (percent > 66)
            status->BatteryFlag |= 1;
        else if (percent >= 0 && percent < 5)
            status->BatteryFlag |= 4;
        else if (percent >= 0 && percent < 33)
            status->BatteryFlag |= 2;
        if (!discharging)
            status->BatteryFlag |= 8;
    }
    status->BatteryLifePercent = (batteryFound && percent >= 0 && percent <= 100) ? (BYTE)percent : 255;
    status->BatteryLifeTime = 0xFFFFFFFF;
    status->BatteryFullLifeTime = 0xFFFFFFFF;
    return TRUE;
}

static __thread DWORD ThreadExecutionState = ES_CONTINUOUS;

/* Returns the previous state. Without ES_CONTINUOUS the call only resets the idle timers once. */
EXPORT DWORD SetThreadExecutionState(DWORD esFlags)
{
    DWORD previous = ThreadExecutionState;
    if (esFlags & ES_CONTINUOUS)
        ThreadExecutionState = esFlags;
    return previous;
}
