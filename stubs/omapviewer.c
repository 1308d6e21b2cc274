/* Plain stand-in for the desktop map viewer: it owns the window class omapWin through the
 * convention of user32.c (a Unix-domain socket omapWin in $OMAP_WIN_DIR, default /tmp/omapwin)
 * and answers WM_COPYDATA commands as OMapApiRealize expects. It prints one line per message:
 * app id, command id, byte count and the payload in hex. Nothing else of the viewer is rebuilt.
 * Build: gcc -o omapviewer omapviewer.c     Start: omapviewer [version, default 621] */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <signal.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/socket.h>
#include <sys/un.h>

#define WM_COPYDATA 0x004A
#define OMAP_WIN_API_FLAG 0x4F4D
#define CMD_REGISTER 1
#define CMD_GET_VERSION 2
#define CMD_GET_STATUS_INFO 20006
#define MAX_APPS 4096

/* The command ids of OMapApi.cs. */
static const int known[] = { 1, 2, 3, 4, 5, 6, 7, 20000, 20001, 20002, 20003, 20004, 20005, 20006,
                             20007, 20100, 20101, 20102 };
static uint16_t apps[MAX_APPS + 1][100]; /* class name of each app id handed out */
static int napps, received, version = 621;
static struct sockaddr_un addr = { .sun_family = AF_UNIX };

static void stop(int sig) { (void)sig; unlink(addr.sun_path); _exit(0); }

static int read_all(int fd, void *p, size_t n)
{
    for (ssize_t k; n > 0; p = (char *)p + k, n -= k)
        if ((k = read(fd, p, n)) <= 0) return -1;
    return 0;
}

static int answer(int msg, int wparam, int app, int cmd, const uint8_t *data, int cb)
{
    size_t i, k;
    if (msg != WM_COPYDATA || wparam != OMAP_WIN_API_FLAG) return 0;
    if (app == 0 && cmd == CMD_REGISTER) {
        for (i = 0; i + 1 < (size_t)cb && (data[i] || data[i + 1]); i += 2) ;
        if (i + 1 >= (size_t)cb || napps == MAX_APPS) return 0;
        napps++;
        for (k = 0; k < i / 2 && k < 99; k++) apps[napps][k] = data[2 * k] | data[2 * k + 1] << 8;
        return napps;
    }
    if (app < 1 || app > napps) return -1;
    for (i = 0; i < sizeof known / sizeof known[0] && known[i] != cmd; i++) ;
    if (i == sizeof known / sizeof known[0]) return -5;
    return cmd == CMD_GET_VERSION ? version : cmd == CMD_GET_STATUS_INFO ? received : 0;
}

int main(int argc, char **argv)
{
    const char *dir = getenv("OMAP_WIN_DIR");
    int srv = socket(AF_UNIX, SOCK_STREAM, 0);
    if (argc > 1) version = atoi(argv[1]);
    dir = dir ? dir : "/tmp/omapwin";
    mkdir(dir, 0755);
    snprintf(addr.sun_path, sizeof addr.sun_path, "%s/omapWin", dir);
    unlink(addr.sun_path);
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    signal(SIGPIPE, SIG_IGN);
    if (bind(srv, (struct sockaddr *)&addr, sizeof addr) || listen(srv, 16)) { perror(addr.sun_path); return 1; }
    printf("omapviewer %d listening on %s\n", version, addr.sun_path);
    fflush(stdout);
    for (;;) {
        int32_t head[2], cb, reply;
        int64_t dw;
        uint8_t *data = NULL;
        int fd = accept(srv, NULL, NULL);
        if (fd < 0) continue;
        if (!read_all(fd, head, sizeof head) && !read_all(fd, &dw, sizeof dw) && !read_all(fd, &cb, sizeof cb)
            && cb >= 0 && (data = malloc(cb + 1)) && !read_all(fd, data, cb)) {
            int app = (int)(dw >> 16), cmd = (int)(dw & 0xFFFF);
            received++;
            printf("app %d cmd %d bytes %d:", app, cmd, cb);
            for (int i = 0; i < cb; i++) printf(" %02x", data[i]);
            printf("\n");
            fflush(stdout);
            reply = answer(head[0], head[1], app, cmd, data, cb);
            if (write(fd, &reply, sizeof reply) < 0) perror("reply");
        }
        free(data);
        close(fd);
    }
}
