/* Stand-in for MetaTrader 5's terminal64.exe (not the real terminal): built by mt5-kaydet.sh with cc.
   Prints the arguments it was started with and keeps running until it is closed (SIGTERM, as
   Mono's CloseMainWindow sends, ends it). */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    int i;
    printf("terminal64 stand-in started:");
    for (i = 1; i < argc; i++) printf(" %s", argv[i]);
    printf("\n");
    fflush(stdout);
    for (;;) pause();
}
