/* Stand-in for the Windows DLLs that CertLib's Configuration.cs calls (PowrProf.dll, advapi32.dll,
   kernel32.dll); CertLib.dll.config maps them here for Mono. */
#include <ctype.h>
#include <dirent.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

/* PowrProf.dll: 2 (PlatformRoleMobile) where a power supply is a battery, else 1 (desktop).
   POWER_SUPPLY_DIR, where set, names the folder to look in instead of /sys/class/power_supply. */
int PowerDeterminePlatformRole(void)
{
    const char *dir = getenv("POWER_SUPPLY_DIR");
    char path[4096], type[64];
    struct dirent *entry;
    int role = 1;
    DIR *supplies;
    if (!dir)
        dir = "/sys/class/power_supply";
    if (!(supplies = opendir(dir)))
        return role;
    while (role == 1 && (entry = readdir(supplies)) != NULL) {
        FILE *f;
        snprintf(path, sizeof path, "%s/%s/type", dir, entry->d_name);
        if ((f = fopen(path, "r")) != NULL) {
            if (fgets(type, sizeof type, f) && strncmp(type, "Battery", 7) == 0)
                role = 2;
            fclose(f);
        }
    }
    closedir(supplies);
    return role;
}

/* kernel32.dll: an event is an eventfd, reset by the wait that it ends. The wait is a poll, which a signal
   interrupts, so that Mono can end a background thread waiting here when the program ends. */
void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    return (void *)(intptr_t)eventfd(initialState, EFD_CLOEXEC);
}

int WaitForSingleObject(void *event, int timeOut)
{
    struct pollfd wait = { (int)(intptr_t)event, POLLIN, 0 };
    uint64_t count;
    if (poll(&wait, 1, timeOut) <= 0)
        return -1;
    return read(wait.fd, &count, sizeof count) == sizeof count ? 0 : -1;
}

void *CloseHandle(void *event)
{
    return (void *)(intptr_t)(close((int)(intptr_t)event) == 0);
}

/* advapi32.dll, over Mono's registry: a key is a folder, its values in values.xml there.
   A handle is the key's folder. */
long RegOpenKey(void *key, const char *subKey, char **result)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char path[4096];
    struct stat st;
    size_t n = snprintf(path, sizeof path, "%s/LocalMachine/", root ? root : "/etc/mono/registry");
    *result = NULL;
    if ((int32_t)(intptr_t)key != (int32_t)0x80000002)
        return 2;
    for (; *subKey && n < sizeof path - 1; subKey++)
        path[n++] = *subKey == '\\' ? '/' : tolower((unsigned char)*subKey);
    path[n] = 0;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return 2;
    *result = strdup(path);
    return 0;
}

int RegCloseKey(char *key)
{
    free(key);
    return 0;
}

struct watch
{
    int fd;
    int event;
};

static void *WatchValues(void *arg)
{
    struct watch *watch = arg;
    char buffer[sizeof(struct inotify_event) + 4096];
    uint64_t one = 1;
    /* the first value written sets the event; a key deleted (its watch ignored) never does */
    if (read(watch->fd, buffer, sizeof buffer) > 0 && !(((struct inotify_event *)buffer)->mask & IN_IGNORED))
        write(watch->event, &one, sizeof one);
    close(watch->event);
    close(watch->fd);
    free(watch);
    return NULL;
}

/* One-shot and always asynchronous: returns at once, and sets the event at the next change of a value. */
long RegNotifyChangeKeyValue(char *key, int watchSubTree, int notifyFilter, void *event, int async)
{
    pthread_t thread;
    struct watch *watch;
    int fd;
    if (key == NULL || (fd = inotify_init1(IN_CLOEXEC)) < 0)
        return 6;
    if (inotify_add_watch(fd, key, IN_CLOSE_WRITE | IN_MOVED_TO) < 0) {
        close(fd);
        return 6;
    }
    watch = malloc(sizeof *watch);
    watch->fd = fd;
    watch->event = dup((int)(intptr_t)event);
    pthread_create(&thread, NULL, WatchValues, watch);
    pthread_detach(thread);
    return 0;
}
