/* Stand-in for the game client Conquer.exe: appends its command line to Conquer.log in its own
   folder, then runs until it is ended, as the client does until the player quits. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[PATH_MAX] = "";
    ssize_t n = readlink("/proc/self/exe", path, sizeof path - 16);
    if (n > 0) { path[n] = 0; strcpy(strrchr(path, '/') + 1, "Conquer.log"); }
    FILE *log = fopen(n > 0 ? path : "Conquer.log", "a");
    for (int i = 1; log && i < argc; i++) fprintf(log, i + 1 < argc ? "%s " : "%s", argv[i]);
    if (log) { fputc('\n', log); fclose(log); }
    for (;;) pause();
}
