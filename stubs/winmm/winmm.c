/*
 * Stand-in for winmm.dll's multimedia timer, which only Windows has: timeSetEvent and timeKillEvent
 * as quanoLio.MMTimer calls them. The build compiles this file into Winmm.dll.so beside the
 * assemblies. timeSetEvent calls the callback after delay ms, once (flags 0) or every delay ms
 * (flags 1), on a thread of its own, and returns a non-zero id. timeKillEvent stops it: no callback
 * starts after it returns. It does not wait for a callback that is running, so a callback may kill
 * its own timer, and killing a timer that has already ended does nothing.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef void (*timer_callback)(unsigned int id, unsigned int msg, uintptr_t user, uintptr_t dw1, uintptr_t dw2);

struct timer {
	unsigned int id;
	unsigned int delay;
	unsigned int periodic;
	int killed;
	timer_callback callback;
	uintptr_t user;
	struct timer *next;
};

static pthread_mutex_t timers_lock = PTHREAD_MUTEX_INITIALIZER;
static struct timer *timers;
static unsigned int last_id;

static void add_ms(struct timespec *t, unsigned int ms)
{
	t->tv_sec += ms / 1000;
	t->tv_nsec += (long)(ms % 1000) * 1000000L;
	if (t->tv_nsec >= 1000000000L) {
		t->tv_sec += 1;
		t->tv_nsec -= 1000000000L;
	}
}

static int is_before(const struct timespec *a, const struct timespec *b)
{
	return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

static void *run_timer(void *arg)
{
	struct timer *t = arg;
	struct timespec due, now;
	int killed;

	clock_gettime(CLOCK_MONOTONIC, &due);
	for (;;) {
		add_ms(&due, t->delay);
		/* A periodic timer that fell behind goes on from now instead of catching up. */
		clock_gettime(CLOCK_MONOTONIC, &now);
		if (is_before(&due, &now))
			due = now;
		while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL) != 0)
			;
		pthread_mutex_lock(&timers_lock);
		killed = t->killed;
		pthread_mutex_unlock(&timers_lock);
		if (killed)
			break;
		t->callback(t->id, 0, t->user, 0, 0);
		if (!t->periodic)
			break;
	}

	pthread_mutex_lock(&timers_lock);
	for (struct timer **p = &timers; *p; p = &(*p)->next) {
		if (*p == t) {
			*p = t->next;
			break;
		}
	}
	pthread_mutex_unlock(&timers_lock);
	free(t);
	return NULL;
}

unsigned int timeSetEvent(unsigned int delay, unsigned int resolution, timer_callback callback, uintptr_t user, unsigned int flags)
{
	pthread_t thread;
	unsigned int id;
	struct timer *t = calloc(1, sizeof *t);

	(void)resolution;
	if (t == NULL || callback == NULL) {
		free(t);
		return 0;
	}
	t->delay = delay;
	t->periodic = flags & 1;
	t->callback = callback;
	t->user = user;

	pthread_mutex_lock(&timers_lock);
	if (++last_id == 0)
		++last_id;
	t->id = last_id;
	t->next = timers;
	timers = t;
	if (pthread_create(&thread, NULL, run_timer, t) != 0) {
		timers = t->next;
		pthread_mutex_unlock(&timers_lock);
		free(t);
		return 0;
	}
	pthread_detach(thread);
	id = t->id;
	pthread_mutex_unlock(&timers_lock);
	return id;
}

unsigned int timeKillEvent(unsigned int id)
{
	pthread_mutex_lock(&timers_lock);
	for (struct timer *t = timers; t; t = t->next) {
		if (t->id == id)
			t->killed = 1;
	}
	pthread_mutex_unlock(&timers_lock);
	return 0;
}
