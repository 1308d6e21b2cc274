/* Stand-in for the two user32 entry points OMapApiRealize calls, FindWindow and SendMessageA,
 * for machines without Windows. A "window" of class C is a Unix-domain socket named C in the
 * folder $OMAP_WIN_DIR (default /tmp/omapwin), owned by the program that listens on it.
 * SendMessageA hands msg, wParam, dwData, cbData and the cbData bytes at lpData to that program
 * and returns the int it answers, synchronously.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

typedef struct { intptr_t dwData; int cbData; void *lpData; } COPYDATASTRUCT;

#define MAX_CLASSES 64
static char classes[MAX_CLASSES][108];
static int nclasses;

static int connect_class(const char *cls)
{
    const char *dir = getenv("OMAP_WIN_DIR");
    struct sockaddr_un a = { .sun_family = AF_UNIX };
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    snprintf(a.sun_path, sizeof a.sun_path, "%s/%s", dir ? dir : "/tmp/omapwin", cls);
    if (fd >= 0 && connect(fd, (struct sockaddr *)&a, sizeof a) == 0) return fd;
    if (fd >= 0) close(fd);
    return -1;
}

static int send_all(int fd, const void *p, size_t n)
{
    for (ssize_t k; n > 0; p = (const char *)p + k, n -= k)
        if ((k = write(fd, p, n)) <= 0) return -1;
    return 0;
}

/* Non-zero (index + 1 in the class table) while some program owns a window of that class. */
void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    int fd, i;
    (void)lpWindowName;
    if (!lpClassName || (fd = connect_class(lpClassName)) < 0) return NULL;
    close(fd);
    for (i = 0; i < nclasses && strcmp(classes[i], lpClassName); i++) ;
    if (i == nclasses) {
        if (nclasses == MAX_CLASSES) return NULL;
        snprintf(classes[nclasses++], sizeof classes[0], "%s", lpClassName);
    }
    return (void *)(intptr_t)(i + 1);
}

/* Wire format: int32 msg, int32 wParam, int64 dwData, int32 cbData, cbData bytes; answer int32. */
int SendMessageA(void *hWnd, int Msg, int wParam, COPYDATASTRUCT *pcd)
{
    intptr_t h = (intptr_t)hWnd;
    int32_t head[2] = { Msg, wParam }, cb = pcd && pcd->lpData ? pcd->cbData : 0, reply = 0;
    int64_t dw = pcd ? (int64_t)pcd->dwData : 0;
    int fd;
    if (h < 1 || h > nclasses || (fd = connect_class(classes[h - 1])) < 0) return 0;
    if (send_all(fd, head, sizeof head) || send_all(fd, &dw, sizeof dw) || send_all(fd, &cb, sizeof cb)
        || send_all(fd, cb > 0 ? pcd->lpData : "", cb > 0 ? cb : 0) || read(fd, &reply, sizeof reply) != sizeof reply)
        reply = 0;
    close(fd);
    return reply;
}
