/*
 * Stand-in für das Legacy-Tray-Programm ELVAZOTray.exe, das ausserhalb dieses Projekts liegt.
 * Aufruf: ELVAZOTray.exe BENUTZER PASSWORT KONFIGURATION
 * Merkt sich die Anmeldung und liefert sie auf der Named Pipe, die stubs/NDde.cs öffnet
 * (unter Mono ein Unix-Socket $TMPDIR/CoreFxPipe_<Dienst|Thema>): je Item-Zeile eine Wertzeile.
 * SIGTERM (Monos CloseMainWindow) entfernt den Socket und beendet das Programm.
 * Nativ, damit Process.GetProcessesByName("ELVAZOTray") es findet.
 */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static struct sockaddr_un address = { .sun_family = AF_UNIX };

static void stop(int signal_number)
{
    unlink(address.sun_path);
    _exit(0);
}

int main(int argc, char **argv)
{
    if (argc < 4) {
        fprintf(stderr, "Aufruf: ELVAZOTray.exe BENUTZER PASSWORT KONFIGURATION\n");
        return 1;
    }
    const char *folder = getenv("TMPDIR");
    snprintf(address.sun_path, sizeof address.sun_path, "%s/CoreFxPipe_ELVAZO-iS System Tray Login Controller|LoginData",
             folder != NULL && *folder != '\0' ? folder : "/tmp");

    int server = socket(AF_UNIX, SOCK_STREAM, 0);
    unlink(address.sun_path);
    if (server < 0 || bind(server, (struct sockaddr *)&address, sizeof address) < 0 || listen(server, 5) < 0) {
        perror("ELVAZOTray");
        return 1;
    }
    signal(SIGTERM, stop);

    for (;;) {
        int client = accept(server, NULL, NULL);
        FILE *items = client < 0 ? NULL : fdopen(client, "r");
        char item[256];
        while (items != NULL && fgets(item, sizeof item, items) != NULL) {
            item[strcspn(item, "\r\n")] = '\0';
            const char *value = strcmp(item, "userid") == 0 ? argv[1]
                              : strcmp(item, "password") == 0 ? argv[2]
                              : strcmp(item, "config") == 0 ? argv[3] : "";
            dprintf(client, "%s\n", value);
        }
        if (items != NULL) {
            fclose(items);
        }
    }
}
