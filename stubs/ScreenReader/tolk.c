/* Stand-in for the screen-reader client (Tolk.dll) that the plugin loads from its folder. There is
 * no screen reader here: each utterance is written to standard output, marked as speech, so a run
 * can read what was said. Text arrives as UTF-16, as .NET hands it over. */
#include <stdint.h>
#include <stdio.h>

static const uint16_t name[] = {'s', 't', 'a', 'n', 'd', '-', 'i', 'n', ' ', 's', 'c', 'r', 'e', 'e', 'n', ' ', 'r', 'e', 'a', 'd', 'e', 'r', 0};
static int loaded;

static void write_utf16(const uint16_t *text)
{
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80)
            putchar((int)c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

void Tolk_Load(void) { loaded = 1; }

void Tolk_Unload(void) { loaded = 0; }

const uint16_t *Tolk_DetectScreenReader(void) { return loaded ? name : 0; }

/* An interrupting utterance is marked [speech]; one that waits its turn, [speech queued]. */
int Tolk_Output(const uint16_t *text, int interrupt)
{
    if (!loaded || !text)
        return 0;
    fputs(interrupt ? "[speech] " : "[speech queued] ", stdout);
    write_utf16(text);
    putchar('\n');
    fflush(stdout);
    return 1;
}

int Tolk_Silence(void)
{
    if (!loaded)
        return 0;
    puts("[speech stopped]");
    fflush(stdout);
    return 1;
}
