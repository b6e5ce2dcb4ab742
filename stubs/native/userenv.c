/* Stand-in for CreateEnvironmentBlock and DestroyEnvironmentBlock of userenv.dll on machines
   without Windows: the environment of the desktop session is this process's environment (the X
   display and the stand-ins' variables), handed out as a Windows Unicode environment block
   ("NAME=value" strings, each NUL-terminated, then an empty one). Mono loads it as libuserenv.so. */
#include "standin.h"

extern char **environ;

int CreateEnvironmentBlock(char16_t **environment, void *token, int inherit)
{
    size_t units = 1;
    (void)token;
    (void)inherit;
    for (char **entry = environ; *entry; entry++)
        units += standin_to_utf16(*entry, NULL);
    char16_t *next = *environment = malloc(units * sizeof(char16_t));
    for (char **entry = environ; *entry; entry++)
        next += standin_to_utf16(*entry, next);
    *next = 0;
    return 1;
}

int DestroyEnvironmentBlock(char16_t *environment)
{
    free(environment);
    return 1;
}
