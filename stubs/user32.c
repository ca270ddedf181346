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
typedef uint32_t DWORD, UINT;
typedef int32_t BOOL;

// Windows x86_64 layout: DWORD type, then a union aligned to 8 whose largest
// member (MOUSEINPUT) is 32 bytes, so INPUT is 40 bytes.
typedef struct {
	DWORD type;
	union {
		struct keybdinput {
			uint16_t wVk, wScan;
			DWORD dwFlags, time;
			uintptr_t dwExtraInfo;
		} ki;
		unsigned char size[32];
	} u;
} INPUT;

enum { KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4 };
enum { VK_BACK = 8, VK_RETURN = 13, VK_CONTROL = 17, VK_A = 65 };

// Keyboard state lives across calls, as a real keyboard's would.
static int ctrl_held;
static int all_selected;

HWND GetForegroundWindow(void)
{
	const char *path = getenv("USER32_FOREGROUND_FILE");
	FILE *f = path ? fopen(path, "r") : NULL;
	long long h;

	// Re-read every call: a tester edits the file to move the focus.
	// %lli takes decimal or 0x hex; no handle there means the default.
	if (!f || fscanf(f, "%lli", &h) != 1)
		h = 0x10010;
	if (f)
		fclose(f);
	return (HWND)(intptr_t)h;
}

DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
	// Any real window belongs to some other process; the parent will do.
	return *pid = (DWORD)getppid();
}

// Append code point cp to the text as UTF-8: a lead byte with k leading 1
// bits (none for ASCII), then k continuation bytes of 6 bits each.
static void put_utf8(char *t, size_t *n, uint32_t cp)
{
	int k = cp < 0x80 ? 0 : cp < 0x800 ? 1 : cp < 0x10000 ? 2 : 3;

	t[(*n)++] = (char)(k ? (0xFF << (7 - k) & 0xFF) | cp >> 6 * k : cp);
	while (k--)
		t[(*n)++] = (char)(0x80 | (cp >> 6 * k & 0x3F));
}

static int is_space(char c)
{
	return c && strchr(" \t\n\r\f\v", c);
}

UINT SendInput(UINT count, INPUT *inputs, int cbSize)
{
	const char *path = getenv("USER32_FIELD_FILE");
	size_t n = 0, old = 0;
	FILE *f;

	if (cbSize != (int)sizeof(INPUT))
		return 0; // Windows' own check, which the caller relies on
	if (!path)
		path = "focused-field.txt";
	if ((f = fopen(path, "rb"))) {
		fseek(f, 0, SEEK_END);
		old = ftell(f);
		rewind(f);
	}
	// Room for the old text plus at most 4 bytes per event.
	char *t = malloc(old + 4 * (size_t)count);
	if (f) {
		n = fread(t, 1, old, f);
		fclose(f);
	}

	uint32_t high = 0; // high surrogate waiting for its low half
	for (UINT i = 0; i < count; i++) {
		struct keybdinput *k = &inputs[i].u.ki;
		int up = k->dwFlags & KEYEVENTF_KEYUP;
		if (k->dwFlags & KEYEVENTF_UNICODE) {
			uint32_t c = k->wScan;
			if (up)
				continue;
			if (all_selected)
				n = 0; // typing over a full selection replaces it
			all_selected = 0;
			if (c >= 0xD800 && c <= 0xDBFF)
				high = c; // an emoji comes as two units, one character
			else if (c >= 0xDC00 && c <= 0xDFFF)
				put_utf8(t, &n, 0x10000 + ((high - 0xD800) << 10) + (c - 0xDC00));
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
