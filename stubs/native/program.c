/* Stand-in for every program HkeyTray starts (cc.exe, nbc.exe, rescan.exe, stkey.exe, QueryKB.exe,
 * ...), used only when it runs under Mono on Linux: the build copies this one binary under each
 * name. It prints "program: <its name> <args>" (also appended to $STUBS_LOG) and exits 0; as cc.exe
 * (the control center) it stays open until SIGTERM (Process.CloseMainWindow) or SIGINT; with
 * STUB_CC_IGNORES_CLOSE set it ignores SIGTERM, as a control center that does not close. */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    const char *name = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
    const char *log = getenv("STUBS_LOG");
    FILE *outs[2] = { stdout, log && *log ? fopen(log, "a") : NULL };
    for (int o = 0; o < 2; o++) {
        if (!outs[o]) continue;
        fprintf(outs[o], "program: %s", name);
        for (int i = 1; i < argc; i++) fprintf(outs[o], " %s", argv[i]);
        fprintf(outs[o], "\n");
        fflush(outs[o]);
    }
    if (outs[1]) fclose(outs[1]);

    if (strcasecmp(name, "cc.exe") == 0) {
        sigset_t set;
        int sig;
        sigemptyset(&set);
        if (getenv("STUB_CC_IGNORES_CLOSE")) signal(SIGTERM, SIG_IGN);
        else sigaddset(&set, SIGTERM);
        sigaddset(&set, SIGINT);
        sigprocmask(SIG_BLOCK, &set, NULL);
        sigwait(&set, &sig);
    }
    return 0;
}
