/*
 * Stand-in for Windows' Winmm.dll on this machine: the multimedia timer functions timeSetEvent and
 * timeKillEvent that the service calls. Each timer runs its callback on its own thread; a periodic
 * timer keeps its period from its start. timeKillEvent returns at once: it never waits for a callback
 * that is running, and an unknown id is ignored. Built as libWinmm.so and found through LD_LIBRARY_PATH.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define TIME_PERIODIC 0x0001
#define TIMERR_NOERROR 0
#define MMSYSERR_INVALPARAM 11

typedef void (*TimeProc)(int id, int msg, int user, int param1, int param2);

struct timer {
    unsigned int id;
    int delay;
    int periodic;
    int user;
    volatile int active;
    TimeProc callback;
    struct timer *next;
};

static pthread_mutex_t timers_lock = PTHREAD_MUTEX_INITIALIZER;
static struct timer *timers = NULL;
static unsigned int next_id = 1;

static void remove_timer(struct timer *t)
{
    struct timer **p;
    pthread_mutex_lock(&timers_lock);
    for (p = &timers; *p != NULL; p = &(*p)->next) {
        if (*p == t) {
            *p = t->next;
            break;
        }
    }
    pthread_mutex_unlock(&timers_lock);
    free(t);
}

static void *run_timer(void *arg)
{
    struct timer *t = arg;
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    do {
        due.tv_sec += t->delay / 1000;
        due.tv_nsec += (long)(t->delay % 1000) * 1000000L;
        if (due.tv_nsec >= 1000000000L) {
            due.tv_sec += 1;
            due.tv_nsec -= 1000000000L;
        }
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL) != 0) {
        }
        if (!t->active)
            break;
        t->callback((int)t->id, 0, t->user, 0, 0);
    } while (t->periodic && t->active);
    remove_timer(t);
    return NULL;
}

unsigned int timeSetEvent(int uDelay, int uResolution, TimeProc lpTimeProc, int dwUser, int fuEvent)
{
    pthread_t thread;
    struct timer *t;
    (void)uResolution;
    if (lpTimeProc == NULL || uDelay <= 0)
        return 0;
    t = calloc(1, sizeof(*t));
    if (t == NULL)
        return 0;
    t->delay = uDelay;
    t->periodic = (fuEvent & TIME_PERIODIC) != 0;
    t->user = dwUser;
    t->callback = lpTimeProc;
    t->active = 1;
    pthread_mutex_lock(&timers_lock);
    t->id = next_id++;
    t->next = timers;
    timers = t;
    pthread_mutex_unlock(&timers_lock);
    if (pthread_create(&thread, NULL, run_timer, t) != 0) {
        remove_timer(t);
        return 0;
    }
    pthread_detach(thread);
    return t->id;
}

unsigned int timeKillEvent(unsigned int uTimerID)
{
    struct timer *t;
    unsigned int result = MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&timers_lock);
    for (t = timers; t != NULL; t = t->next) {
        if (t->id == uTimerID && t->active) {
            t->active = 0;
            result = TIMERR_NOERROR;
            break;
        }
    }
    pthread_mutex_unlock(&timers_lock);
    return result;
}
