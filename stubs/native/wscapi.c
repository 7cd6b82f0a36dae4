/* Stand-in for Windows Security Center's wscapi.dll (WscGetSecurityProviderHealth only), built as libwscapi.so for Mono. */

/*
 * Health comes from the text file named by the environment variable
 * STUB_WSC_HEALTH, one provider a line:
 *
 *     FIREWALL=0
 *     ANTIVIRUS=0
 *     ...
 *
 * Names: FIREWALL AUTOUPDATE_SETTINGS ANTIVIRUS ANTISPYWARE INTERNET_SETTINGS
 * USER_ACCOUNT_CONTROL SERVICE.  Health: 0 GOOD, 1 NOTMONITORED, 2 POOR,
 * 3 SNOOZE, 4 UNKNOWN.  Blank lines and lines starting with '#' are skipped.
 * A provider not in the file is NOTMONITORED.  One provider is asked at a
 * time.  No variable, no file, or not one known provider flag: an error
 * HRESULT is returned and *health is left as it was.
 */

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK         0
#define E_FAIL       ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)

#define NOTMONITORED 1

static const char *names[] = {
    "FIREWALL",             /* 1 */
    "AUTOUPDATE_SETTINGS",  /* 2 */
    "ANTIVIRUS",            /* 4 */
    "ANTISPYWARE",          /* 8 */
    "INTERNET_SETTINGS",    /* 16 */
    "USER_ACCOUNT_CONTROL", /* 32 */
    "SERVICE"               /* 64 */
};
#define NPROVIDERS 7

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t')
        s++;
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n'))
        *--end = '\0';
    return s;
}

int WscGetSecurityProviderHealth(int provider, int *health)
{
    int wanted, value_of_wanted;
    char line[256];
    const char *path;
    FILE *f;

    for (wanted = 0; wanted < NPROVIDERS && provider != (1 << wanted); wanted++)
        ;
    if (health == NULL || wanted == NPROVIDERS)
        return E_INVALIDARG;

    path = getenv("STUB_WSC_HEALTH");
    if (path == NULL || *path == '\0')
        return E_FAIL;
    f = fopen(path, "r");
    if (f == NULL)
        return E_FAIL;

    value_of_wanted = NOTMONITORED;
    while (fgets(line, sizeof line, f) != NULL) {
        char *name, *value, *eq;
        name = trim(line);
        if (*name == '\0' || *name == '#')
            continue;
        eq = strchr(name, '=');
        if (eq == NULL)
            continue;
        *eq = '\0';
        name = trim(name);
        value = trim(eq + 1);
        if (value[0] < '0' || value[0] > '4' || value[1] != '\0')
            continue;
        if (strcmp(name, names[wanted]) == 0)
            value_of_wanted = value[0] - '0';
    }
    fclose(f);

    *health = value_of_wanted;
    return S_OK;
}
