/* Stand-in for the game executable that the launcher builds and starts (ac4.exe).
 * --precompile-force (BuildJob's shader step) exits at once. Any other run appends its
 * arguments and the value of AC4_DIAGNOSTIC to ac4-run.log in its working folder. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int main(int argc, char **argv)
{
    const char *diagnostic = getenv("AC4_DIAGNOSTIC");
    FILE *log;
    int i;
    if (argc == 2 && strcmp(argv[1], "--precompile-force") == 0) return 0;
    log = fopen("ac4-run.log", "a");
    if (!log) return 1;
    for (i = 1; i < argc; i++) fprintf(log, "%s\"%s\"", i > 1 ? " " : "", argv[i]);
    fprintf(log, "\nAC4_DIAGNOSTIC=%s\n", diagnostic ? diagnostic : "");
    fclose(log);
    return 0;
}
