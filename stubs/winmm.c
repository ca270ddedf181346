// Stand-in for the Windows winmm.dll, for running the program under Mono on
// Linux.  It offers waveIn capture for callers that open with CALLBACK_NULL
// and poll WHDR_DONE: an opened device delivers the audio of a WAV file in
// real time (32000 bytes/s of 16 kHz mono 16-bit PCM), then silence.
// Environment variables:
//   WINMM_DEVICES    device names separated by ';'
//                    (default one device, "Stand-in microphone")
//   WINMM_INPUT_WAV  PCM 16 kHz 16-bit mono WAV to deliver; unset = silence
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD, UINT, MMRESULT;
typedef uint16_t WORD;
typedef uintptr_t DWORD_PTR, UINT_PTR;
typedef void *HWAVEIN;

// Windows x86_64 layouts (checked below).
typedef struct {
	WORD wMid, wPid;
	UINT vDriverVersion;
	uint16_t szPname[32]; // WCHAR is UTF-16 on Windows
	DWORD dwFormats;
	WORD wChannels, wReserved1;
} WAVEINCAPSW;

typedef struct __attribute__((packed)) {
	WORD wFormatTag, nChannels;
	DWORD nSamplesPerSec, nAvgBytesPerSec;
	WORD nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
	char *lpData;
	DWORD dwBufferLength, dwBytesRecorded;
	DWORD_PTR dwUser;
	DWORD dwFlags, dwLoops;
	struct wavehdr *lpNext;
	DWORD_PTR reserved;
} WAVEHDR;

_Static_assert(sizeof(WAVEINCAPSW) == 80, "WAVEINCAPSW layout");
_Static_assert(sizeof(WAVEFORMATEX) == 18, "WAVEFORMATEX layout");
_Static_assert(sizeof(WAVEHDR) == 48, "WAVEHDR layout");

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum {
	MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1, MMSYSERR_BADDEVICEID = 2,
	MMSYSERR_INVALHANDLE = 5, MMSYSERR_INVALPARAM = 11,
	WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34
};
#define WAVE_MAPPER 0xFFFFFFFFu
#define BYTES_PER_SEC 32000

struct dev {
	struct dev *next; // list of open devices, to validate handles
	pthread_mutex_t mu;
	pthread_t thread;
	int running;
	unsigned char *audio; // WAV data chunk; silence follows it
	size_t len, pos;
	WAVEHDR *head, *tail; // queue, linked through lpNext as on Windows
	DWORD fill;           // bytes already written into head
};

static struct dev *open_devs;
static pthread_mutex_t list_mu = PTHREAD_MUTEX_INITIALIZER;

// Count the devices; copy the name of device idx into out (if found).
static UINT dev_names(UINT idx, char *out, size_t size)
{
	const char *s = getenv("WINMM_DEVICES");
	UINT n = 0;

	if (!s)
		s = "Stand-in microphone";
	while (*s) {
		size_t len = strcspn(s, ";");
		if (len && n++ == idx && out)
			snprintf(out, size, "%.*s", (int)len, s);
		s += len + (s[len] == ';');
	}
	return n;
}

UINT waveInGetNumDevs(void)
{
	return dev_names(0, NULL, 0);
}

MMRESULT waveInGetDevCapsW(UINT_PTR id, WAVEINCAPSW *caps, UINT size)
{
	UINT count = dev_names(0, NULL, 0);
	char name[256] = "";
	WAVEINCAPSW c = { 0 };

	// WAVE_MAPPER may arrive as (UINT)-1 or sign-extended; it is device 0.
	if (id == WAVE_MAPPER || id == (UINT_PTR)-1)
		id = 0;
	if (id >= count)
		return MMSYSERR_BADDEVICEID;
	if (!caps)
		return MMSYSERR_INVALPARAM;
	dev_names((UINT)id, name, sizeof name);
	// UTF-8 to UTF-16, at most 31 units so the name stays NUL-terminated.
	const unsigned char *p = (const unsigned char *)name;
	int n = 0;
	while (*p) {
		uint32_t cp = *p++;
		int more = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : cp >= 0xC0 ? 1 : 0;
		cp &= more ? 0x3F >> more : 0x7F;
		while (more-- && (*p & 0xC0) == 0x80)
			cp = cp << 6 | (*p++ & 0x3F);
		if (cp >= 0x10000 && n < 30) {
			c.szPname[n++] = (uint16_t)(0xD800 + ((cp - 0x10000) >> 10));
			c.szPname[n++] = (uint16_t)(0xDC00 + (cp & 0x3FF));
		} else if (cp < 0x10000 && n < 31) {
			c.szPname[n++] = (uint16_t)cp;
		} else {
			break;
		}
	}
	c.dwFormats = 0xFFF;
	c.wChannels = 1;
	memcpy(caps, &c, size < sizeof c ? size : sizeof c);
	return MMSYSERR_NOERROR;
}

// WAV fields are little-endian and may sit at odd offsets.
static uint32_t rd(const unsigned char *p, int n)
{
	uint32_t v = 0;

	while (n--)
		v = v << 8 | p[n];
	return v;
}

// Load the data chunk of WINMM_INPUT_WAV; walk the chunks, no fixed header.
static int load_wav(struct dev *d)
{
	const char *path = getenv("WINMM_INPUT_WAV");
	unsigned char *buf = NULL;
	long size = -1;
	FILE *f;

	if (!path || !*path)
		return 0;
	if ((f = fopen(path, "rb"))) {
		fseek(f, 0, SEEK_END);
		size = ftell(f);
		rewind(f);
		if (size >= 12 && (buf = malloc(size)) && fread(buf, 1, size, f) != (size_t)size)
			size = -1;
		fclose(f);
	}
	int fmt_ok = 0;
	unsigned char *data = NULL;
	uint32_t data_len = 0;
	if (size >= 12 && !memcmp(buf, "RIFF", 4) && !memcmp(buf + 8, "WAVE", 4)) {
		for (long off = 12; off + 8 <= size;) {
			uint32_t len = rd(buf + off + 4, 4);
			const unsigned char *body = buf + off + 8;
			long avail = size - off - 8;
			if (len > avail)
				len = avail; // truncated or streamed file: take what is there
			if (!memcmp(buf + off, "fmt ", 4) && len >= 16)
				fmt_ok = rd(body, 2) == 1 && rd(body + 2, 2) == 1 &&
					 rd(body + 4, 4) == 16000 && rd(body + 14, 2) == 16;
			if (!memcmp(buf + off, "data", 4) && !data) {
				data = (unsigned char *)body;
				data_len = len;
			}
			off += 8 + (long)len + (len & 1); // chunks are padded to even
		}
	}
	if (fmt_ok && data) {
		memmove(buf, data, data_len);
		d->audio = buf;
		d->len = data_len;
		return 0;
	}
	free(buf);
	fprintf(stderr, "winmm stand-in: %s: %s\n", path, size < 0 ?
		"cannot read" : "not a PCM 16 kHz 16-bit mono WAV");
	return -1;
}

MMRESULT waveInOpen(HWAVEIN *handle, UINT id, const WAVEFORMATEX *format,
		    DWORD_PTR callback, DWORD_PTR instance, DWORD flags)
{
	UINT count = dev_names(0, NULL, 0);
	struct dev *d;

	if (id == WAVE_MAPPER && count)
		id = 0;
	if (id >= count)
		return MMSYSERR_BADDEVICEID;
	if (!handle || !format)
		return MMSYSERR_INVALPARAM;
	if (format->wFormatTag != 1 || format->nChannels != 1 ||
	    format->nSamplesPerSec != 16000 || format->wBitsPerSample != 16)
		return WAVERR_BADFORMAT;
	if (flags != 0)
		return MMSYSERR_INVALPARAM; // only CALLBACK_NULL: the caller polls
	if (!(d = calloc(1, sizeof *d)))
		return MMSYSERR_ERROR;
	if (load_wav(d) < 0) {
		free(d);
		return MMSYSERR_ERROR;
	}
	pthread_mutex_init(&d->mu, NULL);
	pthread_mutex_lock(&list_mu);
	d->next = open_devs;
	open_devs = d;
	pthread_mutex_unlock(&list_mu);
	*handle = d;
	return MMSYSERR_NOERROR;
}

// Map a handle to an open device, so stale or bogus handles are refused.
static struct dev *find(HWAVEIN h)
{
	struct dev *d;

	pthread_mutex_lock(&list_mu);
	for (d = open_devs; d && d != h; d = d->next)
		;
	pthread_mutex_unlock(&list_mu);
	return d;
}

// Hand the head buffer back to the caller.  Called with d->mu held.
static void finish_head(struct dev *d)
{
	WAVEHDR *h = d->head;

	d->head = h->lpNext;
	if (!d->head)
		d->tail = NULL;
	h->lpNext = NULL;
	h->dwBytesRecorded = d->fill;
	d->fill = 0;
	// The caller polls dwFlags from another thread: publish with release.
	DWORD fl = (h->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
	__atomic_store_n(&h->dwFlags, fl, __ATOMIC_RELEASE);
}

// Move n bytes of the stream into the queue (or drop them).  d->mu held.
static void deliver(struct dev *d, size_t n)
{
	while (n > 0) {
		WAVEHDR *h = d->head;
		size_t k = n, a;

		if (h && k > h->dwBufferLength - d->fill)
			k = h->dwBufferLength - d->fill;
		a = d->pos < d->len ? d->len - d->pos : 0;
		if (a > k)
			a = k;
		if (h) {
			if (a)
				memcpy(h->lpData + d->fill, d->audio + d->pos, a);
			memset(h->lpData + d->fill + a, 0, k - a);
			d->fill += k;
			if (d->fill >= h->dwBufferLength)
				finish_head(d);
		}
		d->pos += a;
		n -= k;
	}
}

// Real-time pacing: bytes due follow the monotonic clock, not the sleeps.
static void *run(void *arg)
{
	struct dev *d = arg;
	struct timespec t0, t, nap = { 0, 2000000 };
	uint64_t sent = 0;

	clock_gettime(CLOCK_MONOTONIC, &t0);
	for (;;) {
		nanosleep(&nap, NULL);
		clock_gettime(CLOCK_MONOTONIC, &t);
		uint64_t ns = (t.tv_sec - t0.tv_sec) * 1000000000ull + t.tv_nsec - t0.tv_nsec;
		// Whole samples only; split so the product cannot overflow.
		uint64_t due = (ns / 1000000000 * BYTES_PER_SEC +
				ns % 1000000000 * BYTES_PER_SEC / 1000000000) & ~1ull;
		pthread_mutex_lock(&d->mu);
		if (!d->running) {
			pthread_mutex_unlock(&d->mu);
			return NULL;
		}
		deliver(d, due - sent);
		pthread_mutex_unlock(&d->mu);
		sent = due;
	}
}

MMRESULT waveInPrepareHeader(HWAVEIN h, WAVEHDR *hdr, UINT size)
{
	if (!find(h))
		return MMSYSERR_INVALHANDLE;
	if (!hdr || size < sizeof *hdr || !hdr->lpData)
		return MMSYSERR_INVALPARAM;
	hdr->dwFlags |= WHDR_PREPARED;
	return MMSYSERR_NOERROR;
}

MMRESULT waveInUnprepareHeader(HWAVEIN h, WAVEHDR *hdr, UINT size)
{
	if (!find(h))
		return MMSYSERR_INVALHANDLE;
	if (!hdr || size < sizeof *hdr)
		return MMSYSERR_INVALPARAM;
	if (__atomic_load_n(&hdr->dwFlags, __ATOMIC_ACQUIRE) & WHDR_INQUEUE)
		return WAVERR_STILLPLAYING;
	hdr->dwFlags &= ~WHDR_PREPARED;
	return MMSYSERR_NOERROR;
}

MMRESULT waveInAddBuffer(HWAVEIN h, WAVEHDR *hdr, UINT size)
{
	struct dev *d = find(h);

	if (!d)
		return MMSYSERR_INVALHANDLE;
	if (!hdr || size < sizeof *hdr || !hdr->lpData || !hdr->dwBufferLength)
		return MMSYSERR_INVALPARAM;
	pthread_mutex_lock(&d->mu);
	MMRESULT r = MMSYSERR_NOERROR;
	if (!(hdr->dwFlags & WHDR_PREPARED)) {
		r = WAVERR_UNPREPARED;
	} else if (hdr->dwFlags & WHDR_INQUEUE) {
		r = WAVERR_STILLPLAYING; // queuing it twice would loop the list
	} else {
		hdr->dwBytesRecorded = 0;
		hdr->lpNext = NULL;
		hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
		if (d->tail)
			d->tail->lpNext = hdr;
		else
			d->head = hdr;
		d->tail = hdr;
	}
	pthread_mutex_unlock(&d->mu);
	return r;
}

MMRESULT waveInStart(HWAVEIN h)
{
	struct dev *d = find(h);
	MMRESULT r = MMSYSERR_NOERROR;

	if (!d)
		return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&d->mu);
	if (!d->running) {
		d->running = 1;
		if (pthread_create(&d->thread, NULL, run, d)) {
			d->running = 0;
			r = MMSYSERR_ERROR;
		}
	}
	pthread_mutex_unlock(&d->mu);
	return r;
}

// Stop the delivery thread; returns with d->mu held.
static void halt(struct dev *d)
{
	pthread_mutex_lock(&d->mu);
	if (d->running) {
		pthread_t t = d->thread;
		d->running = 0;
		pthread_mutex_unlock(&d->mu); // the thread needs the lock to exit
		pthread_join(t, NULL);
		pthread_mutex_lock(&d->mu);
	}
}

// Stop hands back the partly filled head; reset hands back every buffer.
static MMRESULT stop(HWAVEIN h, int all)
{
	struct dev *d = find(h);

	if (!d)
		return MMSYSERR_INVALHANDLE;
	halt(d);
	while (d->head && (all || d->fill)) {
		finish_head(d);
		if (!all)
			break;
	}
	pthread_mutex_unlock(&d->mu);
	return MMSYSERR_NOERROR;
}

MMRESULT waveInStop(HWAVEIN h)
{
	return stop(h, 0);
}

MMRESULT waveInReset(HWAVEIN h)
{
	return stop(h, 1);
}

MMRESULT waveInClose(HWAVEIN h)
{
	struct dev *d = find(h), **pp;

	if (!d)
		return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&d->mu);
	int busy = d->head != NULL;
	pthread_mutex_unlock(&d->mu);
	if (busy)
		return WAVERR_STILLPLAYING;
	halt(d);
	pthread_mutex_unlock(&d->mu);
	pthread_mutex_lock(&list_mu);
	for (pp = &open_devs; *pp != d; pp = &(*pp)->next)
		;
	*pp = d->next;
	pthread_mutex_unlock(&list_mu);
	pthread_mutex_destroy(&d->mu);
	free(d->audio);
	free(d);
	return MMSYSERR_NOERROR;
}
