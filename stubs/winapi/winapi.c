/* Stand-in for the Windows DLLs that CertLib's Configuration.cs calls (PowrProf.dll, advapi32.dll,
   kernel32.dll); CertLib.dll.config maps them here for Mono. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* PowrProf.dll: 2 (PlatformRoleMobile) where a power supply is a battery, else 1 (desktop).
   POWER_SUPPLY_DIR, where set, names the folder to look in instead of /sys/class/power_supply. */
int PowerDeterminePlatformRole(void)
{
    const char *dir = getenv("POWER_SUPPLY_DIR");
    char path[4096], type[64];
    struct dirent *entry;
    int role = 1;
    DIR *supplies = opendir(dir ? dir : "/sys/class/power_supply");
    if (!supplies)
        return role;
    while (role == 1 && (entry = readdir(supplies)) != NULL) {
        FILE *f;
        snprintf(path, sizeof path, "%s/%s/type", dir ? dir : "/sys/class/power_supply", entry->d_name);
        if ((f = fopen(path, "r")) != NULL) {
            if (fgets(type, sizeof type, f) && strncmp(type, "Battery", 7) == 0)
                role = 2;
            fclose(f);
        }
    }
    closedir(supplies);
    return role;
}
