/*
 * Stand-in for the COVIU video-consultation app (an Electron app that Squirrel installs per
 * user), which the client's Electron class finds and starts:
 *   - its uninstall entry, HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\coviu, whose
 *     UninstallString names Squirrel's Update.exe in the app's folder (register.sh writes it);
 *   - "Update.exe --processStart COVIU.exe" starts COVIU.exe of the newest app-<version> folder
 *     beside it, on its own, and returns;
 *   - COVIU.exe is the app: it says it has started and stays open until it is ended. Mono names
 *     its process "COVIU", the name the client looks it up by.
 * One program, built by build.sh as out/coviu/Update.exe and out/coviu/app-1.0.0/COVIU.exe; it
 * does what the name it runs under says.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

static int ProcessStart(const char *self, const char *exe)
{
    char folder[PATH_MAX], best[PATH_MAX] = "", path[PATH_MAX * 2];
    if (realpath(self, folder) == NULL)
        return 1;
    dirname(folder);
    DIR *dir = opendir(folder);
    struct dirent *entry;
    struct stat info;
    while (dir != NULL && (entry = readdir(dir)) != NULL)
    {
        if (strncmp(entry->d_name, "app-", 4) != 0)
            continue;
        snprintf(path, sizeof path, "%s/%s/%s", folder, entry->d_name, exe);
        if (stat(path, &info) == 0 && (best[0] == 0 || strverscmp(entry->d_name, best) > 0))
            snprintf(best, sizeof best, "%s", entry->d_name);
    }
    if (dir != NULL)
        closedir(dir);
    if (best[0] == 0)
    {
        fprintf(stderr, "Update.exe: no app-* folder holds %s\n", exe);
        return 1;
    }
    snprintf(path, sizeof path, "%s/%s/%s", folder, best, exe);
    pid_t pid = fork();
    if (pid < 0)
        return 1;
    if (pid == 0)
    {
        setsid();
        execl(path, path, (char *)NULL);
        _exit(127);
    }
    return 0;
}

int main(int argc, char **argv)
{
    const char *name = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
    if (strcasecmp(name, "Update.exe") == 0)
    {
        if (argc == 3 && strcmp(argv[1], "--processStart") == 0)
            return ProcessStart(argv[0], argv[2]);
        fprintf(stderr, "usage: Update.exe --processStart <app>.exe\n");
        return 1;
    }
    printf("COVIU started (process %d)\n", (int)getpid());
    fflush(stdout);
    for (;;)
        pause();
}
