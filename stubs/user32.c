// Stand-in for the Windows user32.dll, for running the program under Mono on
// Linux.  It fakes the focused foreground window of another process and
// "types" SendInput keyboard events into a text file that plays the part of
// the focused text field.  Hot keys are accepted but never fire.
// Environment variables:
//   USER32_FOREGROUND_FILE  file holding the foreground window handle
//                           (decimal or 0x hex); default handle 0x10010
//   USER32_FIELD_FILE       the focused text field (UTF-8),
//                           default "focused-field.txt" in the current dir
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void *HWND;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int32_t BOOL;

// Windows x86_64 layout: DWORD type, then a union aligned to 8 whose largest
// member (MOUSEINPUT) is 32 bytes, so INPUT is 40 bytes.
typedef struct {
	uint16_t wVk;
	uint16_t wScan;
	DWORD dwFlags;
	DWORD time;
	uintptr_t dwExtraInfo;
} KEYBDINPUT;

typedef struct {
	DWORD type;
	union {
		KEYBDINPUT ki;
		unsigned char size[32];
	} u;
} INPUT;

_Static_assert(sizeof(INPUT) == 40, "INPUT must match Windows x86_64");

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 2
#define KEYEVENTF_UNICODE 4
#define VK_BACK 8
#define VK_RETURN 13
#define VK_CONTROL 17
#define VK_A 65
#define DEFAULT_FOREGROUND 0x10010

// Keyboard state lives across calls, as a real keyboard's would.
static int ctrl_held;
static int all_selected;

HWND GetForegroundWindow(void)
{
	const char *path = getenv("USER32_FOREGROUND_FILE");
	char buf[64] = "";
	FILE *f;

	// Re-read every call: a tester edits the file to move the focus.
	if (path && (f = fopen(path, "r"))) {
		if (!fgets(buf, sizeof buf, f))
			buf[0] = 0;
		fclose(f);
	}
	char *p = buf + strspn(buf, " \t\r\n");
	if (!*p)
		return (HWND)(uintptr_t)DEFAULT_FOREGROUND;
	int hex = p[0] == '0' && (p[1] == 'x' || p[1] == 'X');
	return (HWND)(uintptr_t)strtoull(p, NULL, hex ? 16 : 10);
}

DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
	// Any real window belongs to some other process; the parent will do.
	DWORD id = hwnd ? (DWORD)getppid() : 0;

	if (pid)
		*pid = id;
	return id;
}

// Append code point cp to the text as UTF-8.
static void put_utf8(char *t, size_t *n, uint32_t cp)
{
	if (cp < 0x80) {
		t[(*n)++] = (char)cp;
	} else if (cp < 0x800) {
		t[(*n)++] = (char)(0xC0 | cp >> 6);
		t[(*n)++] = (char)(0x80 | (cp & 0x3F));
	} else if (cp < 0x10000) {
		t[(*n)++] = (char)(0xE0 | cp >> 12);
		t[(*n)++] = (char)(0x80 | (cp >> 6 & 0x3F));
		t[(*n)++] = (char)(0x80 | (cp & 0x3F));
	} else {
		t[(*n)++] = (char)(0xF0 | cp >> 18);
		t[(*n)++] = (char)(0x80 | (cp >> 12 & 0x3F));
		t[(*n)++] = (char)(0x80 | (cp >> 6 & 0x3F));
		t[(*n)++] = (char)(0x80 | (cp & 0x3F));
	}
}

static int is_space(char c)
{
	return c == ' ' || c == '\t' || c == '\n' || c == '\r' ||
	       c == '\f' || c == '\v';
}

UINT SendInput(UINT count, INPUT *inputs, int cbSize)
{
	const char *path = getenv("USER32_FIELD_FILE");
	size_t n = 0, cap;
	char *t;
	FILE *f;

	if (cbSize != (int)sizeof(INPUT) || !inputs || !count)
		return 0;
	if (!path || !*path)
		path = "focused-field.txt";

	// Room for the old text plus at most 4 bytes per event.
	long old = 0;
	if ((f = fopen(path, "rb"))) {
		fseek(f, 0, SEEK_END);
		old = ftell(f);
		rewind(f);
	}
	cap = (size_t)(old > 0 ? old : 0) + 4 * (size_t)count + 1;
	if (!(t = malloc(cap))) {
		if (f)
			fclose(f);
		return 0;
	}
	if (f) {
		n = fread(t, 1, cap - 4 * (size_t)count - 1, f);
		fclose(f);
	}

	uint32_t high = 0; // pending high surrogate waiting for its low half
	for (UINT i = 0; i < count; i++) {
		KEYBDINPUT *k = &inputs[i].u.ki;

		if (inputs[i].type != INPUT_KEYBOARD)
			continue;
		int up = k->dwFlags & KEYEVENTF_KEYUP;
		if (k->dwFlags & KEYEVENTF_UNICODE) {
			if (up)
				continue;
			uint32_t c = k->wScan;
			if (all_selected)
				n = 0; // typing over a full selection replaces it
			all_selected = 0;
			if (high && c >= 0xDC00 && c <= 0xDFFF) {
				put_utf8(t, &n, 0x10000 + ((high - 0xD800) << 10) + (c - 0xDC00));
				high = 0;
				continue;
			}
			if (high)
				put_utf8(t, &n, 0xFFFD); // lone high surrogate
			high = 0;
			if (c >= 0xD800 && c <= 0xDBFF)
				high = c;
			else if (c >= 0xDC00 && c <= 0xDFFF)
				put_utf8(t, &n, 0xFFFD); // lone low surrogate
			else
				put_utf8(t, &n, c == '\r' ? '\n' : c);
			continue;
		}
		if (k->wVk == VK_CONTROL) {
			ctrl_held = !up;
			continue;
		}
		if (up)
			continue; // releases never change the text
		if (k->wVk == VK_A && ctrl_held) {
			all_selected = 1;
			continue;
		}
		if (k->wVk == VK_BACK) {
			if (all_selected) {
				n = 0;
			} else if (ctrl_held) {
				// Same as regex \S+\s*$ -> "": no match when no word is left.
				size_t j = n;
				while (j > 0 && is_space(t[j - 1]))
					j--;
				if (j > 0) {
					while (j > 0 && !is_space(t[j - 1]))
						j--;
					n = j;
				}
			} else if (n > 0) {
				// Step back over UTF-8 continuation bytes to the lead byte.
				do
					n--;
				while (n > 0 && (t[n] & 0xC0) == 0x80);
			}
		} else if (k->wVk == VK_RETURN) {
			t[n++] = '\n';
		}
		all_selected = 0;
	}
	if (high)
		put_utf8(t, &n, 0xFFFD);

	if ((f = fopen(path, "wb"))) {
		fwrite(t, 1, n, f);
		fclose(f);
	}
	free(t);
	return count;
}

// No key press can reach a stand-in, so hot keys are simply accepted.
BOOL RegisterHotKey(HWND hwnd, int id, UINT modifiers, UINT vk)
{
	return 1;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
	return 1;
}
