/*
 * Stand-in for the Windows user32.dll entry points that MonoScan's Win32 class imports
 * (src/Win32.cs), built as libuser32.so so that Mono on Linux finds them for
 * DllImport("user32.dll").
 *
 * The window handles are those of Mono's own Windows Forms, which draws the windows itself, so
 * these calls do nothing to the screen:
 * - SetScrollInfo/GetScrollInfo keep the scroll information per window and bar with the
 *   Windows rules (page clamped to the range, position clamped to min..max-page+1) and return
 *   the clamped position, so callers that track their position from the result stay right.
 * - ScrollWindowEx moves no pixels; it reports the strip that the scroll would uncover.
 * - GetClassLong(Ptr)W/SetClassLong(Ptr)W keep the class values per window.
 * - SendMessageW accepts any message and returns 0.
 * - FindWindowW finds no native window (there are none here), and EndDialog fails for it.
 */
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef unsigned int UINT;
typedef void *HWND;

typedef struct {
	UINT cbSize;
	UINT fMask;
	int nMin;
	int nMax;
	UINT nPage;
	int nPos;
	int nTrackPos;
} SCROLLINFO;

typedef struct {
	int left, top, right, bottom;
} RECT;

#define SIF_RANGE 0x0001
#define SIF_PAGE 0x0002
#define SIF_POS 0x0004
#define SIF_TRACKPOS 0x0010

#define NULLREGION 1
#define SIMPLEREGION 2

/* Values kept per window: one table of scroll bars (key SB_HORZ, SB_VERT, SB_CTL) and one of
 * class values (key the index). */
typedef struct {
	HWND hwnd;
	int key;
	int min, max;
	UINT page;
	int pos;
	intptr_t value;
} Entry;

typedef struct {
	Entry *entries;
	size_t count, capacity;
} Table;

static Table scrollBars, classLongs;

/* A new window's bar has the range 0..100, as on Windows; a new class value is 0. */
static const Entry newScrollBar = { .max = 100 }, newClassLong;

/* Finds the entry of the window and key; when there is none, adds a copy of fresh (NULL: none). */
static Entry *find_entry(Table *table, HWND hwnd, int key, const Entry *fresh)
{
	size_t i;
	for (i = 0; i < table->count; i++)
		if (table->entries[i].hwnd == hwnd && table->entries[i].key == key)
			return &table->entries[i];
	if (!fresh)
		return NULL;
	if (table->count == table->capacity) {
		size_t capacity = table->capacity ? table->capacity * 2 : 16;
		Entry *grown = realloc(table->entries, capacity * sizeof(Entry));
		if (!grown)
			return NULL;
		table->entries = grown;
		table->capacity = capacity;
	}
	table->entries[table->count] = *fresh;
	table->entries[table->count].hwnd = hwnd;
	table->entries[table->count].key = key;
	return &table->entries[table->count++];
}

int SetScrollInfo(HWND hwnd, int bar, const SCROLLINFO *info, BOOL redraw)
{
	Entry *sb;
	int maxPos;
	(void)redraw;
	if (!info)
		return 0;
	sb = find_entry(&scrollBars, hwnd, bar, &newScrollBar);
	if (!sb)
		return 0;
	if (info->fMask & SIF_RANGE) {
		sb->min = info->nMin;
		sb->max = info->nMax;
	}
	if (info->fMask & SIF_PAGE)
		sb->page = info->nPage;
	if (info->fMask & SIF_POS)
		sb->pos = info->nPos;
	if (sb->max < sb->min)
		sb->max = sb->min;
	if ((long long)sb->page > (long long)sb->max - sb->min + 1)
		sb->page = (UINT)(sb->max - sb->min + 1);
	maxPos = sb->page > 0 ? sb->max - (int)sb->page + 1 : sb->max;
	if (sb->pos > maxPos)
		sb->pos = maxPos;
	if (sb->pos < sb->min)
		sb->pos = sb->min;
	return sb->pos;
}

BOOL GetScrollInfo(HWND hwnd, int bar, SCROLLINFO *info)
{
	Entry *sb = find_entry(&scrollBars, hwnd, bar, NULL);
	if (!sb || !info)
		return 0;
	/* Every field is filled: the caller's mask may not reach here through out-marshalling. */
	info->nMin = sb->min;
	info->nMax = sb->max;
	info->nPage = sb->page;
	info->nPos = sb->pos;
	/* No thumb is ever dragged here, so the track position is the position. */
	info->nTrackPos = sb->pos;
	return 1;
}

int ScrollWindowEx(HWND hwnd, int dx, int dy, const RECT *scroll, const RECT *clip,
	void *hrgnUpdate, RECT *update, UINT flags)
{
	RECT r = { 0, 0, 0, 0 }, u;
	(void)hwnd; (void)hrgnUpdate; (void)flags;
	if (scroll) {
		r = *scroll;
		if (clip) {
			if (clip->left > r.left) r.left = clip->left;
			if (clip->top > r.top) r.top = clip->top;
			if (clip->right < r.right) r.right = clip->right;
			if (clip->bottom < r.bottom) r.bottom = clip->bottom;
		}
	}
	u = r;
	if (dy < 0 && r.bottom + dy > r.top) u.top = r.bottom + dy;
	else if (dy > 0 && r.top + dy < r.bottom) u.bottom = r.top + dy;
	if (dx < 0 && r.right + dx > r.left) u.left = r.right + dx;
	else if (dx > 0 && r.left + dx < r.right) u.right = r.left + dx;
	if (dx == 0 && dy == 0)
		u.left = u.right = u.top = u.bottom = 0;
	if (update)
		*update = u;
	return (u.right > u.left && u.bottom > u.top) ? SIMPLEREGION : NULLREGION;
}

intptr_t GetClassLongPtrW(HWND hwnd, int index)
{
	Entry *cl = find_entry(&classLongs, hwnd, index, NULL);
	return cl ? cl->value : 0;
}

intptr_t SetClassLongPtrW(HWND hwnd, int index, intptr_t value)
{
	Entry *cl = find_entry(&classLongs, hwnd, index, &newClassLong);
	intptr_t previous;
	if (!cl)
		return 0;
	previous = cl->value;
	cl->value = value;
	return previous;
}

UINT GetClassLongW(HWND hwnd, int index)
{
	return (UINT)GetClassLongPtrW(hwnd, index);
}

UINT SetClassLongW(HWND hwnd, int index, int value)
{
	return (UINT)SetClassLongPtrW(hwnd, index, value);
}

intptr_t SendMessageW(HWND hwnd, UINT msg, uintptr_t wParam, intptr_t lParam)
{
	(void)hwnd; (void)msg; (void)wParam; (void)lParam;
	return 0;
}

HWND FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
	(void)className; (void)windowName;
	return NULL;
}

BOOL EndDialog(HWND hwnd, intptr_t result)
{
	(void)hwnd; (void)result;
	return 0;
}
