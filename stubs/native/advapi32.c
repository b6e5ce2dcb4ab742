/* Stand-in for CreateProcessAsUserW of advapi32.dll on machines without Windows: the token stands
   for the desktop session (wtsapi32.c), whose user is this machine's user, so the command line is
   started as this process's user, in the working directory given, with the Unicode environment
   block given (this process's environment when none). A .exe is a Mono program here, so Mono runs
   it. The process information holds the process id (its handles stand for that id); a thread waits
   for the process so that it leaves no zombie, as a Windows process leaves none. Failures are
   Windows error codes in errno, where Mono reads the last error. Mono loads it as libadvapi32.so. */
#include "standin.h"
#include <spawn.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_DIRECTORY 267

typedef struct {
    void *process, *thread;
    uint32_t process_id, thread_id;
} process_information;

extern char **environ;

/* Splits a Windows command line in place at blanks outside double quotes; the quotes are dropped. */
static int split_command_line(char *line, char **argv)
{
    int count = 0;
    char *out = line;
    while (*line) {
        while (*line == ' ' || *line == '\t')
            line++;
        if (!*line)
            break;
        argv[count++] = out;
        for (int quoted = 0; *line && (quoted || (*line != ' ' && *line != '\t')); line++) {
            if (*line == '"')
                quoted = !quoted;
            else
                *out++ = *line;
        }
        if (*line)
            line++;
        *out++ = 0;
    }
    argv[count] = NULL;
    return count;
}

/* "NAME=value" strings of a Unicode environment block, as the environment of a Linux process. */
static char **environment_from_block(const char16_t *block)
{
    size_t count = 0, length;
    for (const char16_t *entry = block; *entry; entry += length + 1, count++)
        for (length = 0; entry[length]; length++)
            ;
    char **environment = calloc(count + 1, sizeof *environment);
    const char16_t *entry = block;
    for (size_t index = 0; index < count; index++) {
        environment[index] = standin_to_utf8(entry);
        while (*entry++)
            ;
    }
    return environment;
}

static void *wait_for_process(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

static int windows_error(int error)
{
    return error == ENOENT ? ERROR_FILE_NOT_FOUND : error == ENOMEM ? ERROR_NOT_ENOUGH_MEMORY : ERROR_ACCESS_DENIED;
}

int CreateProcessAsUserW(void *token, const char16_t *application, char16_t *command_line,
    void *process_attributes, void *thread_attributes, int inherit_handles, uint32_t creation_flags,
    const char16_t *environment_block, const char16_t *directory, void *startup_info,
    process_information *information)
{
    (void)process_attributes, (void)thread_attributes, (void)inherit_handles;
    (void)creation_flags, (void)startup_info;
    if (!token) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    char *line = standin_to_utf8(command_line);
    char **argv = calloc(strlen(line) + 3, sizeof *argv);
    /* argv[0] is kept for mono, argv[1] is the program, then its arguments. */
    int count = split_command_line(line, argv + 1);
    char *program = application ? standin_to_utf8(application) : count ? strdup(argv[1]) : strdup("");
    argv[1] = program;
    char *working_directory = directory ? standin_to_utf8(directory) : NULL;
    struct stat status;
    int error = 0, result = 0;
    if (access(program, F_OK) != 0)
        error = ERROR_FILE_NOT_FOUND;
    else if (working_directory && (stat(working_directory, &status) != 0 || !S_ISDIR(status.st_mode)))
        error = ERROR_DIRECTORY;
    else {
        size_t length = strlen(program);
        int managed = length > 4 && strcasecmp(program + length - 4, ".exe") == 0;
        char **environment = environment_block ? environment_from_block(environment_block) : environ;
        posix_spawn_file_actions_t actions;
        pid_t pid;
        posix_spawn_file_actions_init(&actions);
        if (working_directory)
            posix_spawn_file_actions_addchdir_np(&actions, working_directory);
        argv[0] = "mono";
        int spawned = managed
            ? posix_spawnp(&pid, "mono", &actions, NULL, argv, environment)
            : posix_spawn(&pid, program, &actions, NULL, argv + 1, environment);
        posix_spawn_file_actions_destroy(&actions);
        if (environment != environ) {
            for (char **entry = environment; *entry; entry++)
                free(*entry);
            free(environment);
        }
        if (spawned != 0) {
            error = windows_error(spawned);
        } else {
            pthread_t waiter;
            pthread_attr_t detached;
            pthread_attr_init(&detached);
            pthread_attr_setdetachstate(&detached, PTHREAD_CREATE_DETACHED);
            pthread_create(&waiter, &detached, wait_for_process, (void *)(intptr_t)pid);
            pthread_attr_destroy(&detached);
            information->process = information->thread = (void *)(intptr_t)pid;
            information->process_id = information->thread_id = (uint32_t)pid;
            result = 1;
        }
    }
    free(program);
    free(working_directory);
    free(argv);
    free(line);
    if (!result)
        errno = error;
    return result;
}
