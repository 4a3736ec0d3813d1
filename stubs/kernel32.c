/* Stand-in for kernel32's GetPrivateProfileString, which Mono cannot load on Linux. Built with gcc
 * into libkernel32.so, which Mono loads for [DllImport("kernel32")] when it lies beside the
 * assembly. A file name without a folder is looked up in the folder named by WINDIR. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *buffer, int size)
{
    int n = (int)strlen(value);
    if (size <= 0)
        return 0;
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char path[4096], line[4096];
    const char *windir = getenv("WINDIR");
    int in_section = 0;
    FILE *f;

    if (strchr(file, '/') || strchr(file, '\\') || !windir)
        snprintf(path, sizeof path, "%s", file);
    else
        snprintf(path, sizeof path, "%s/%s", windir, file);
    f = fopen(path, "r");
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *s = trim(line), *eq;
            if (*s == '[') {
                char *close = strchr(s, ']');
                if (close)
                    *close = '\0';
                in_section = strcasecmp(trim(s + 1), section) == 0;
            } else if (in_section && (eq = strchr(s, '=')) != NULL) {
                *eq = '\0';
                if (strcasecmp(trim(s), key) == 0) {
                    fclose(f);
                    return copy_out(trim(eq + 1), buffer, size);
                }
            }
        }
        fclose(f);
    }
    return copy_out(def ? def : "", buffer, size);
}
