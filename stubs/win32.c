/* Stand-ins for two Windows DLLs, for Mono on Linux; the build compiles this file into
   libshlwapi.so and libuser32.so beside FileRenamer.exe.
   StrCmpLogicalW: Explorer's natural name order on UTF-16 strings (case-insensitive,
   digit runs compared by value). SendMessage: Windows itself is not here; Mono's text box
   has no native edit window to take a message, so it returns 0. */
#include <stdint.h>

typedef uint16_t wch;

static wch lower(wch c) { return (c >= 'A' && c <= 'Z') ? c + 32 : c; }
static int digit(wch c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const wch *a, const wch *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const wch *ea = a, *eb = b;
            while (digit(*ea)) ea++;
            while (digit(*eb)) eb++;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wch x = lower(*a), y = lower(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l) { return 0; }
