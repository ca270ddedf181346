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

// Windows x86_64 layouts.
typedef struct {
	WORD wMid, wPid;
	UINT vDriverVersion;
	uint16_t szPname[32]; // WCHAR is UTF-16 on Windows
	DWORD dwFormats;
	WORD wChannels, wReserved1;
} WAVEINCAPSW;

typedef struct wavehdr {
	char *lpData;
	DWORD dwBufferLength, dwBytesRecorded;
	uintptr_t dwUser;
	DWORD dwFlags, dwLoops;
	struct wavehdr *lpNext;
	uintptr_t reserved;
} WAVEHDR;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { MMSYSERR_NOERROR, MMSYSERR_ERROR, MMSYSERR_BADDEVICEID };
enum { WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33 };
#define WAVE_MAPPER 0xFFFFFFFFu
#define BYTES_PER_SEC 32000

// A device handle points to one of these.
typedef struct dev {
	pthread_mutex_t mu;
	pthread_t thread;
	int running;
	unsigned char *audio; // WAV data chunk; silence follows it
	size_t len, pos;
	WAVEHDR *head; // queue, linked through lpNext as on Windows
} *HWAVEIN;

// Count the devices; widen the name of device idx into name (if given).
static UINT devices(UINT idx, uint16_t *name)
{
	const char *s = getenv("WINMM_DEVICES");
	UINT n = 0;

	if (!s)
		s = "Stand-in microphone";
	while (*s) {
		size_t len = strcspn(s, ";");
		// At most 31 units, so the name stays NUL-terminated.
		for (size_t i = 0; n == idx && name && i < len && i < 31; i++)
			name[i] = (unsigned char)s[i];
		n++;
		s += len + (s[len] == ';');
	}
	return n;
}

UINT waveInGetNumDevs(void)
{
	return devices(0, NULL);
}

MMRESULT waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, UINT size)
{
	*caps = (WAVEINCAPSW){ .dwFormats = 0xFFF, .wChannels = 1 };
	devices(id == WAVE_MAPPER ? 0 : (UINT)id, caps->szPname);
	return MMSYSERR_NOERROR;
}

// A WAVEFORMATEX and a WAV file's fmt chunk share their layout: this one is
// PCM (1), mono (1), 16000 Hz, and has 16 bits per sample at offset 14.
static int pcm_16k_mono(const unsigned char *fmt)
{
	return !memcmp(fmt, "\1\0\1\0\x80\x3e\0\0", 8) && !memcmp(fmt + 14, "\x10\0", 2);
}

// Load the data chunk of WINMM_INPUT_WAV; walk the chunks, no fixed header.
static int load_wav(struct dev *d)
{
	const char *path = getenv("WINMM_INPUT_WAV");
	unsigned char *buf = NULL;
	long size = -1;
	int fmt_ok = 0;
	uint32_t len;
	FILE *f;

	if (!path)
		return 0;
	if ((f = fopen(path, "rb"))) {
		fseek(f, 0, SEEK_END);
		buf = malloc(size = ftell(f));
		rewind(f);
		size = fread(buf, 1, size, f);
		fclose(f);
	}
	// Chunks are padded to even sizes.  Fields are little-endian like
	// x86_64's, but may sit at odd offsets, hence memcpy.
	for (long off = 12; off + 8 <= size && !memcmp(buf, "RIFF", 4) &&
	     !memcmp(buf + 8, "WAVE", 4); off += 8 + len + (len & 1)) {
		unsigned char *body = buf + off + 8;
		memcpy(&len, buf + off + 4, 4);
		if (!memcmp(buf + off, "fmt ", 4))
			fmt_ok = pcm_16k_mono(body);
		if (!memcmp(buf + off, "data", 4)) {
			d->audio = body;
			d->len = len;
		}
	}
	if (fmt_ok && d->audio) {
		d->audio = memmove(buf, d->audio, d->len);
		return 0;
	}
	free(buf);
	fprintf(stderr, "winmm stand-in: %s: %s\n", path, size < 0 ?
		"cannot read" : "not a PCM 16 kHz 16-bit mono WAV");
	return -1;
}

MMRESULT waveInOpen(HWAVEIN *handle, UINT id, const void *format,
		    uintptr_t callback, uintptr_t instance, DWORD flags)
{
	struct dev *d;

	if ((id == WAVE_MAPPER ? 0 : id) >= devices(0, NULL))
		return MMSYSERR_BADDEVICEID;
	if (!pcm_16k_mono(format))
		return WAVERR_BADFORMAT;
	d = calloc(1, sizeof *d);
	if (load_wav(d) < 0) {
		free(d);
		return MMSYSERR_ERROR;
	}
	pthread_mutex_init(&d->mu, NULL);
	*handle = d;
	return MMSYSERR_NOERROR;
}

// Hand the head buffer back to the caller.  Called with d->mu held.
static void finish_head(struct dev *d)
{
	WAVEHDR *h = d->head;

	d->head = h->lpNext;
	// The caller polls dwFlags from another thread: publish with release.
	DWORD fl = (h->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
	__atomic_store_n(&h->dwFlags, fl, __ATOMIC_RELEASE);
}

// Real-time pacing: bytes due follow the monotonic clock, not the sleeps.
static void *run(void *arg)
{
	struct dev *d = arg;
	struct timespec t0, t, nap = { 0, 2000000 };
	uint64_t sent = 0;

	clock_gettime(CLOCK_MONOTONIC, &t0);
	while (__atomic_load_n(&d->running, __ATOMIC_ACQUIRE)) {
		nanosleep(&nap, NULL);
		clock_gettime(CLOCK_MONOTONIC, &t);
		uint64_t us = (t.tv_sec - t0.tv_sec) * 1000000ull + (t.tv_nsec - t0.tv_nsec) / 1000;
		uint64_t due = us * BYTES_PER_SEC / 1000000 & ~1ull; // whole samples
		pthread_mutex_lock(&d->mu);
		// A byte at a time is plenty for 32000 a second.  With no buffer
		// queued the sound goes by unheard, as on a real device.
		for (; sent < due && d->head; sent++, d->pos++) {
			WAVEHDR *h = d->head;
			h->lpData[h->dwBytesRecorded++] = d->pos < d->len ? d->audio[d->pos] : 0;
			if (h->dwBytesRecorded == h->dwBufferLength)
				finish_head(d);
		}
		d->pos += due - sent;
		sent = due;
		pthread_mutex_unlock(&d->mu);
	}
	return NULL;
}

MMRESULT waveInPrepareHeader(HWAVEIN d, WAVEHDR *hdr, UINT size)
{
	hdr->dwFlags |= WHDR_PREPARED;
	return MMSYSERR_NOERROR;
}

MMRESULT waveInUnprepareHeader(HWAVEIN d, WAVEHDR *hdr, UINT size)
{
	hdr->dwFlags &= ~WHDR_PREPARED;
	return MMSYSERR_NOERROR;
}

MMRESULT waveInAddBuffer(HWAVEIN d, WAVEHDR *hdr, UINT size)
{
	pthread_mutex_lock(&d->mu);
	hdr->dwBytesRecorded = 0;
	hdr->lpNext = NULL;
	hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
	WAVEHDR **p = &d->head;
	while (*p)
		p = &(*p)->lpNext;
	*p = hdr;
	pthread_mutex_unlock(&d->mu);
	return MMSYSERR_NOERROR;
}

MMRESULT waveInStart(HWAVEIN d)
{
	if (!d->running) {
		d->running = 1;
		pthread_create(&d->thread, NULL, run, d);
	}
	return MMSYSERR_NOERROR;
}

// Stop the delivery thread; once joined, the queue is the caller's alone.
static void halt(struct dev *d)
{
	if (d->running) {
		__atomic_store_n(&d->running, 0, __ATOMIC_RELEASE);
		pthread_join(d->thread, NULL);
	}
}

// Stop hands back the partly filled head; the rest stay queued.
MMRESULT waveInStop(HWAVEIN d)
{
	halt(d);
	if (d->head && d->head->dwBytesRecorded)
		finish_head(d);
	return MMSYSERR_NOERROR;
}

MMRESULT waveInReset(HWAVEIN d)
{
	halt(d);
	while (d->head)
		finish_head(d);
	return MMSYSERR_NOERROR;
}

MMRESULT waveInClose(HWAVEIN d)
{
	pthread_mutex_lock(&d->mu);
	int busy = d->head != NULL;
	pthread_mutex_unlock(&d->mu);
	if (busy)
		return WAVERR_STILLPLAYING;
	halt(d);
	free(d->audio);
	free(d);
	return MMSYSERR_NOERROR;
}
