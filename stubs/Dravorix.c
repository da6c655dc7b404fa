/* Stand-in for the engine library (Dravorix.dll), which cannot run here. Built to libDravorix.so:
   dt prints what it received and returns a live engine record; du shuts that engine down. */
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    int version;
    int argc;
} Engine;

static Engine *engine;

Engine *dt(int version, int argc, char **argv, const char *home, const char *password)
{
    printf("engine: version %d\n", version);
    for (int i = 0; i < argc; i++)
        printf("engine: argv[%d] %s\n", i, argv[i]);
    printf("engine: home %s\n", home);
    printf("engine: password %s\n", password ? password : "(none)");
    fflush(stdout);
    engine = malloc(sizeof *engine);
    engine->version = version;
    engine->argc = argc;
    return engine;
}

void du(void)
{
    printf("engine: shut down\n");
    fflush(stdout);
    free(engine);
    engine = NULL;
}
