/* Zastępuje user32.dll, czyli menedżer okien Windows: tylko funkcje, które deklaruje src/Win.cs.
   Odpowiada jak dla zwykłego okna przy 96 DPI; wywołania, które działają na oknie, wypisuje na stderr. */
#include <stdint.h>
#include <stdio.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { unsigned length, flags, showCmd; POINT min, max; RECT normal; } WINDOWPLACEMENT;

#define LOG(...) (fprintf(stderr, "user32: " __VA_ARGS__), fputc('\n', stderr), fflush(stderr))

/* Ostatnie polecenie ShowWindow dla każdego okna. */
static struct { void *okno; int polecenie; } stany[64];

static int *stan(void *okno)
{
    for (int i = 0; i < 64; i++)
        if (stany[i].okno == okno || !stany[i].okno) { stany[i].okno = okno; return &stany[i].polecenie; }
    return &stany[63].polecenie;
}

static const RECT prostokat = { 100, 100, 1100, 740 };

int ShowWindow(void *okno, int polecenie) { LOG("ShowWindow(%p, %d)", okno, polecenie); *stan(okno) = polecenie; return 1; }
int IsZoomed(void *okno) { return *stan(okno) == 3; }
int IsIconic(void *okno) { int p = *stan(okno); return p == 2 || p == 6 || p == 7 || p == 11; }
int ReleaseCapture(void) { LOG("ReleaseCapture()"); return 1; }
intptr_t SendMessageW(void *okno, unsigned wiad, uintptr_t w, intptr_t l)
{
    LOG("SendMessageW(%p, 0x%x, %#lx, %#lx)", okno, wiad, (unsigned long)w, (unsigned long)l);
    return 0;
}
/* WS_OVERLAPPEDWINDOW | WS_VISIBLE */
intptr_t GetWindowLongPtrW(void *okno, int indeks) { return indeks == -16 ? 0x10CF0000 : 0; }
intptr_t SetWindowLongPtrW(void *okno, int indeks, intptr_t wartosc)
{
    LOG("SetWindowLongPtrW(%p, %d, %#lx)", okno, indeks, (unsigned long)wartosc);
    return GetWindowLongPtrW(okno, indeks);
}
int SetWindowPos(void *okno, void *po, int x, int y, int cx, int cy, unsigned flagi)
{
    LOG("SetWindowPos(%p, %p, %d, %d, %d, %d, 0x%x)", okno, po, x, y, cx, cy, flagi);
    return 1;
}
int GetWindowRect(void *okno, RECT *r) { *r = prostokat; return 1; }
int GetWindowPlacement(void *okno, WINDOWPLACEMENT *p)
{
    int s = *stan(okno);
    p->flags = 0; p->showCmd = s ? s : 1;
    p->min.x = p->min.y = p->max.x = p->max.y = -1;
    p->normal = prostokat;
    return 1;
}
unsigned GetDpiForWindow(void *okno) { return 96; }
/* SM_CXFRAME, SM_CYFRAME, SM_CXPADDEDBORDER */
int GetSystemMetricsForDpi(int co, unsigned dpi) { return co == 32 || co == 33 || co == 92 ? 4 * dpi / 96 : 0; }
int SetForegroundWindow(void *okno) { LOG("SetForegroundWindow(%p)", okno); return 1; }
int AllowSetForegroundWindow(unsigned pid) { LOG("AllowSetForegroundWindow(%d)", (int)pid); return 1; }
