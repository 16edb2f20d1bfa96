/* Stand-in for Windows itself: kernel32 GetStdHandle and user32 MessageBoxW, which the Setup
 * programs call, user32 GetForegroundWindow and GetWindowThreadProcessId, with which the
 * plugin asks whether the game is in front, and kernel32 GetModuleHandleW and GetModuleFileNameW,
 * with which it asks which native libraries the process has loaded. Built as libkernel32.dll.so,
 * libkernel32.so and libuser32.dll.so beside each program: the names .NET on this machine probes
 * for "kernel32.dll", "kernel32" and "user32.dll". */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <string.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* -10, -11 and -12 name standard input, output and error. A closed stream answers zero, as
 * Windows does when no console is attached; an open one answers a non-zero handle. */
void *GetStdHandle(int handle)
{
    int fd = -10 - handle;
    if (fd < 0 || fd > 2 || fcntl(fd, F_GETFD) == -1)
        return 0;
    return (void *)(intptr_t)(fd + 1);
}

/* Writes UTF-16 text, as .NET hands it over, to standard error as UTF-8. */
static void write_utf16(const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80)
            fputc((int)c, stderr);
        else if (c < 0x800)
            fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* Shows no box: the caption and text go to standard error, and the answer is OK (1). */
int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner;
    (void)type;
    write_utf16(caption);
    fputs(": ", stderr);
    write_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}

/* The desktop here holds one window for each process, its handle the process id. The calling
 * process's window is in front unless StandIn_SetForeground has put another process's there. */
static unsigned int foreground;

void *GetForegroundWindow(void)
{
    return (void *)(intptr_t)(foreground ? foreground : (unsigned int)getpid());
}

unsigned int GetWindowThreadProcessId(void *window, unsigned int *process)
{
    if (!window)
        return 0;
    if (process)
        *process = (unsigned int)(intptr_t)window;
    return 1;
}

/* Puts the window of process id `process` in front; 0 puts the calling process's back. */
void StandIn_SetForeground(unsigned int process)
{
    foreground = process;
}

/* The loaded library named `name` (UTF-16, as Windows takes it), without loading anything: a name
 * without an extension is looked for as lib<name>.so, <name>.so and <name>. Null names the program
 * itself. Zero when no such library is loaded. */
void *GetModuleHandleW(const uint16_t *name)
{
    char plain[256];
    size_t length = 0;
    if (!name)
        return dlopen(NULL, RTLD_LAZY);
    for (; name[length] && length < sizeof plain - 1; length++)
        plain[length] = name[length] < 0x80 ? (char)name[length] : '?';
    plain[length] = 0;
    char candidate[300];
    const char *forms[] = {"lib%s.so", "%s.so", "%s"};
    for (size_t form = 0; form < sizeof forms / sizeof *forms; form++) {
        snprintf(candidate, sizeof candidate, forms[form], plain);
        void *module = dlopen(candidate, RTLD_LAZY | RTLD_NOLOAD);
        if (module) {
            dlclose(module); /* NOLOAD took a reference; the library stays loaded */
            return module;
        }
    }
    return 0;
}

/* The file a loaded library was loaded from, as UTF-16 into `buffer`, cut to `size` characters
 * with its terminator; answers the characters written, or 0 when the module is unknown. */
unsigned int GetModuleFileNameW(void *module, uint16_t *buffer, unsigned int size)
{
    struct link_map *map = 0;
    char path[4096] = {0};
    if (!module || !buffer || size == 0 || dlinfo(module, RTLD_DI_LINKMAP, &map) != 0 || !map)
        return 0;
    if (map->l_name && map->l_name[0])
        snprintf(path, sizeof path, "%s", map->l_name);
    else if (readlink("/proc/self/exe", path, sizeof path - 1) <= 0)
        return 0;
    unsigned int written = 0;
    for (; path[written] && written < size - 1; written++)
        buffer[written] = (unsigned char)path[written];
    buffer[written] = 0;
    return written;
}
