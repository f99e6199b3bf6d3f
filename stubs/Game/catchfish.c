/* Stand-in for the game client Catchfish.run that the launcher starts: writes its arguments,
   one per line, to launch_args.txt beside its own executable, then stays running for 600 s
   so the launcher's process check finds it alive. Build: cc -o Catchfish.run catchfish.c */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[4096];
    ssize_t n = readlink("/proc/self/exe", path, sizeof path - 32);
    if (n < 0)
        return 1;
    path[n] = '\0';
    strcpy(strrchr(path, '/') + 1, "launch_args.txt");
    FILE *f = fopen(path, "w");
    if (f == NULL)
        return 1;
    for (int i = 1; i < argc; i++)
        fprintf(f, "%s\n", argv[i]);
    fclose(f);
    sleep(600);
    return 0;
}
