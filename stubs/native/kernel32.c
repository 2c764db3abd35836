/* Stand-in for kernel32's named-mutex calls, which Mono lacks: CreateMutex, WaitForSingleObject,
 * ReleaseMutex and CloseHandle, as APP_SINGLE_FILE uses them (one copy of the program at a time).
 * The mutex named N is the file $TMPDIR/N.mutex (/tmp without TMPDIR); a handle is one open of it,
 * locked with Linux open-file-description locks, which the kernel drops when the handle is closed
 * or the process ends:
 *   byte 0, read lock held by every handle: a write lock on it means no other handle exists;
 *   byte 1, write lock held by the owner.
 * Ownership is counted per handle (Windows counts it per thread) and recursively, as on Windows.
 * The "last error" is errno: Mono's SetLastError=true reads errno after the call, so CreateMutex
 * leaves 183 (ERROR_ALREADY_EXISTS) there when another handle has the mutex, else 0. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183
#define ERROR_NOT_OWNER 288
#define INFINITE 0xFFFFFFFFu
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu

typedef struct { int fd, owned; } MUTEX;

static int lock(int fd, short type, off_t byte, int wait) {
  struct flock fl = { .l_type = type, .l_whence = SEEK_SET, .l_start = byte, .l_len = 1 };
  int r;
  while ((r = fcntl(fd, wait ? F_OFD_SETLKW : F_OFD_SETLK, &fl)) == -1 && errno == EINTR) {}
  return r;
}

/* bInitialOwner takes effect only when the mutex is new, as on Windows. */
void *CreateMutex(void *attributes, int initial_owner, const char *name) {
  const char *dir = getenv("TMPDIR");
  char path[4096];
  MUTEX *m = malloc(sizeof *m);
  (void)attributes;
  if (!m) return NULL;
  snprintf(path, sizeof path, "%s/%s.mutex", dir && *dir ? dir : "/tmp", name);
  if ((m->fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666)) == -1) { free(m); return NULL; }
  int created = lock(m->fd, F_WRLCK, 0, 0) == 0;
  m->owned = created && initial_owner && lock(m->fd, F_WRLCK, 1, 0) == 0;
  lock(m->fd, F_RDLCK, 0, 1); /* turns a write lock into a read lock in one step */
  errno = created ? 0 : ERROR_ALREADY_EXISTS;
  return m;
}

/* Returns WAIT_OBJECT_0 (0) once the handle owns the mutex, WAIT_TIMEOUT after ms milliseconds. */
unsigned WaitForSingleObject(void *handle, unsigned ms) {
  MUTEX *m = handle;
  if (!m->owned)
    while (lock(m->fd, F_WRLCK, 1, ms == INFINITE)) {
      if (ms == INFINITE) return WAIT_FAILED;
      if (ms == 0) return WAIT_TIMEOUT;
      usleep(10000);
      ms = ms > 10 ? ms - 10 : 0;
    }
  m->owned++;
  errno = 0;
  return 0;
}

int ReleaseMutex(void *handle) {
  MUTEX *m = handle;
  if (!m->owned) { errno = ERROR_NOT_OWNER; return 0; }
  if (--m->owned == 0) lock(m->fd, F_UNLCK, 1, 0);
  errno = 0;
  return 1;
}

/* Closing the handle also gives up ownership (Windows would leave the mutex abandoned). */
int CloseHandle(void *handle) {
  MUTEX *m = handle;
  int ok = close(m->fd) == 0;
  free(m);
  return ok;
}
