/*
 * Stand-in for XivAccessGameSound.dll, the plugin's native part that works inside the game's audio
 * engine. It exports what GameSound binds: its ABI number, the context GameSound configures, the
 * handlers the game's audio thread would jump to from the hooked seams, and the rings the plugin's
 * own voices are fed through. Here no game audio thread runs, so the seam handlers are only called
 * if something calls them: each counts its blocks and, for the bus seam, takes one block from every
 * armed voice's ring as the game's mixer would. It renders nothing into the game's buffers, whose
 * layout is the game's.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ABI 16u
#define STATS 317
#define VOICES 26
#define RING 16384u
#define MARKS 64
#define CALIBRATION 2664

/* Indexes into the statistics, as GameSound's Stat enumeration numbers them. */
enum { STAT_BLOCKS = 0, STAT_BLOCKS_WITH_SOURCES = 1, STAT_SOURCE_CALLS = 2, STAT_INSERTS = 9 };

typedef struct
{
    uint32_t size, abi;
    /* The rest is the game's addresses GameSound resolved; kept as given. */
    unsigned char rest[256];
} Config;

typedef struct
{
    uint32_t size, effectCount;
    void *hrtf;
    int64_t effects[64];
    void *apply, *reset, *tail;
    int32_t interpolation;
    uint32_t reserved;
} Renderer;

typedef struct
{
    uint64_t id;
    uint32_t queried, hit, apparent, curve;
    float ga, l, gb, lb, d, direct, inner, max, floor, distance;
    float straight[4], diffracted[4];
} VoiceIn;

typedef struct
{
    float g, x, gTarget, xTarget;
    uint32_t path, apparent;
} VoiceOut;

typedef struct
{
    float data[RING];
    uint64_t written, consumed;
    uint64_t key;
    uint64_t marks[MARKS];
    uint64_t markKeys[MARKS];
    int markCount;
    int active;
    uint64_t publishedKey;
    float direction[3], gain, curveDistance, curveMax;
    float obstructionGain, obstructionFilter;
} Voice;

typedef struct
{
    Config config;
    uint64_t stats[STATS];
    volatile uint32_t mode;
    volatile uint32_t modeSeen;
    int64_t budget;
    Renderer renderer;
    int haveRenderer;
    float calibration[CALIBRATION];
    int calibrationCount;
    volatile int navArmed;
    volatile int flushed;
    uint64_t serial, deliverable, held, bad;
    Voice voices[VOICES];
} Context;

static Context *current;

uint32_t xgs_abi(void) { return ABI; }

int64_t xgs_ticks(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
}

Context *xgs_allocate(const Config *config)
{
    if (!config || config->abi != ABI || config->size < 8) return NULL;
    Context *made = calloc(1, sizeof(Context));
    if (!made) return NULL;
    memcpy(&made->config, config, config->size < sizeof(Config) ? config->size : sizeof(Config));
    for (int v = 0; v < VOICES; v++) made->voices[v].obstructionGain = made->voices[v].obstructionFilter = 1.0f;
    current = made;
    return made;
}

void xgs_free(Context *context)
{
    if (!context) return;
    if (current == context) current = NULL;
    free(context);
}

uint64_t *xgs_stats(Context *context) { return context ? context->stats : NULL; }

void xgs_set_mode(Context *context, uint32_t mode) { if (context) context->mode = mode; }

/* The mode the audio thread last acted on: a stop is done once this reads off. */
uint32_t xgs_mode_seen(Context *context) { return context ? context->modeSeen : 0; }

void xgs_set_budget(Context *context, int64_t ticks) { if (context) context->budget = ticks; }

int xgs_set_renderer(Context *context, const Renderer *renderer)
{
    if (!context || !renderer || renderer->size != sizeof(Renderer) || renderer->effectCount > 64) return 0;
    context->renderer = *renderer;
    context->haveRenderer = 1;
    return 1;
}

int xgs_set_calibration(Context *context, const float *table, int count)
{
    if (!context || !table || count != CALIBRATION) return 0;
    memcpy(context->calibration, table, sizeof(float) * CALIBRATION);
    context->calibrationCount = count;
    return 1;
}

/* The seams. Each is one call of the game's audio thread. */
void xgs_source_seam(void *source, void *buffer, int frames, int channels)
{
    Context *context = current;
    (void)buffer; (void)frames; (void)channels;
    if (!context || !source) return;
    context->stats[STAT_SOURCE_CALLS]++;
}

void xgs_pre_insert(void *source, void *buffer, int frames, int channels)
{
    Context *context = current;
    (void)buffer; (void)frames; (void)channels;
    if (!context || !source) return;
    context->stats[STAT_INSERTS]++;
}

void xgs_bus_pre(void *bus, int frames)
{
    (void)bus; (void)frames;
}

void xgs_bus_seam(void *bus, int frames)
{
    Context *context = current;
    if (!context || !bus || frames <= 0) return;
    context->modeSeen = context->mode;
    context->stats[STAT_BLOCKS]++;
    context->serial++;
    if (!context->navArmed) return;
    /* One block is deliverable when every published voice's ring holds a whole block. */
    int deliverable = 1;
    for (int v = 0; v < VOICES; v++)
    {
        Voice *voice = &context->voices[v];
        if (!voice->active) continue;
        uint64_t fill = voice->written - voice->consumed;
        uint64_t take = fill < (uint64_t)frames ? fill : (uint64_t)frames;
        if (take < (uint64_t)frames) deliverable = 0;
        voice->consumed += take;
    }
    if (deliverable) { context->deliverable++; context->bad = 0; }
    else { context->deliverable = 0; context->bad++; }
}

void xgs_voice_angles(void *voice, float pan, float spread, float elevation, void *vector)
{
    (void)pan; (void)spread; (void)elevation; (void)vector;
    if (current && voice) current->stats[STAT_BLOCKS_WITH_SOURCES]++;
}

void xgs_downmix(int count, int channels, void *buffer) { (void)count; (void)channels; (void)buffer; }

/* The plugin's own voices. */
void xgs_nav_arm(Context *context, int on) { if (context) context->navArmed = on != 0; }

int xgs_nav_begin(Context *context, int v, uint64_t key)
{
    if (!context || v < 0 || v >= VOICES) return 0;
    Voice *voice = &context->voices[v];
    if (voice->markCount >= MARKS) return 0;
    voice->marks[voice->markCount] = voice->written;
    voice->markKeys[voice->markCount++] = key;
    voice->key = key;
    return 1;
}

int xgs_nav_mark(Context *context, int v, uint64_t position)
{
    if (!context || v < 0 || v >= VOICES) return 0;
    Voice *voice = &context->voices[v];
    if (voice->markCount >= MARKS) return 0;
    voice->marks[voice->markCount] = position;
    voice->markKeys[voice->markCount++] = voice->key;
    return 1;
}

uint32_t xgs_nav_write(Context *context, int v, const float *samples, uint32_t count)
{
    if (!context || v < 0 || v >= VOICES || !samples) return 0;
    Voice *voice = &context->voices[v];
    uint64_t room = RING - (voice->written - voice->consumed);
    uint32_t take = count < room ? count : (uint32_t)room;
    for (uint32_t i = 0; i < take; i++) voice->data[(voice->written + i) % RING] = samples[i];
    voice->written += take;
    return take;
}

uint32_t xgs_nav_fill(Context *context, int v)
{
    if (!context || v < 0 || v >= VOICES) return 0;
    return (uint32_t)(context->voices[v].written - context->voices[v].consumed);
}

uint64_t xgs_nav_consumed(Context *context, int v)
{
    if (!context || v < 0 || v >= VOICES) return 0;
    return context->voices[v].consumed;
}

/* Empties every ring: what was written and not yet taken is dropped. */
void xgs_nav_flush(Context *context)
{
    if (!context) return;
    for (int v = 0; v < VOICES; v++)
    {
        context->voices[v].consumed = context->voices[v].written;
        context->voices[v].markCount = 0;
    }
    context->deliverable = 0;
    context->bad = 0;
    context->flushed = 1;
}

int xgs_nav_flushed(Context *context) { return context ? context->flushed : 0; }

void xgs_nav_publish(Context *context, int v, int active, uint64_t key, float x, float y, float z, float gain, float curveDistance, float curveMax)
{
    if (!context || v < 0 || v >= VOICES) return;
    Voice *voice = &context->voices[v];
    voice->active = active;
    voice->publishedKey = key;
    voice->direction[0] = x; voice->direction[1] = y; voice->direction[2] = z;
    voice->gain = gain;
    voice->curveDistance = curveDistance;
    voice->curveMax = curveMax;
    if (active) context->flushed = 0;
}

/* deliverable blocks in a row, samples held in the rings, the block serial, failed blocks in a row. */
void xgs_nav_state(Context *context, uint64_t *out)
{
    if (!out) return;
    memset(out, 0, sizeof(uint64_t) * 4);
    if (!context) return;
    uint64_t held = 0;
    for (int v = 0; v < VOICES; v++) held += context->voices[v].written - context->voices[v].consumed;
    out[0] = context->deliverable;
    out[1] = held;
    out[2] = context->serial;
    out[3] = context->bad;
}

/* Takes the obstruction of each voice: the gain and filter it moves toward, and where they are now. */
void xgs_nav_obstruct(Context *context, const VoiceIn *in, int count, VoiceOut *out)
{
    if (!context || !in || !out) return;
    for (int v = 0; v < VOICES; v++)
    {
        const VoiceIn *record = &in[v];
        Voice *voice = &context->voices[v];
        int used = v < count && record->id != 0;
        float gain = used ? (record->hit ? record->ga : record->direct) : 1.0f;
        float filter = used && record->hit ? record->l : 1.0f;
        out[v].gTarget = gain;
        out[v].xTarget = filter;
        voice->obstructionGain += 0.5f * (gain - voice->obstructionGain);
        voice->obstructionFilter += 0.5f * (filter - voice->obstructionFilter);
        out[v].g = voice->obstructionGain;
        out[v].x = voice->obstructionFilter;
        out[v].path = used ? record->hit : 0;
        out[v].apparent = used ? record->apparent : 0;
    }
}

/* The obstruction query NavObstruction binds. */
typedef struct
{
    uint32_t size, abi;
    void **engineSlot;
    void *driverLock, *query, *enter, *leave, *tryEnter, *counter, *engineVtable, *listenerVtable;
    void *board, *box, *polyline, *polygon;
    int64_t budget;
} ObstructionConfig;

typedef struct { float x, y, z, reserved; } ObstructionPoint;

typedef struct
{
    uint32_t status, hit, candidates, queried;
    float ga, l, gb, lb, d, reservedF[3], emitter[4], alt[4];
    int64_t ticks, reservedT;
    uint32_t stored, reservedC;
    uint64_t cand[4];
    float candEnter[4];
    int32_t candShape[4];
    float candT[4];
} ObstructionResult;

typedef struct
{
    uint32_t size, census, status, censusStatus, scenes, active, walked, queries;
    uint32_t objects[5], measure;
    uint64_t owner;
    int64_t wait, held;
    float origin[4];
    void *shapes;
    uint32_t shapeCapacity, shapeCount, shapeTotal, reservedS;
} ObstructionTick;

enum { OBSTRUCTION_OK = 0, OBSTRUCTION_ARGUMENTS = 2, OBSTRUCTION_NO_ENGINE = 3, OBSTRUCTION_ENGINE_CLASS = 4 };

/*
 * Asks the game's obstruction engine about each point. The stand-in knows no engine class, so an
 * engine it is shown is refused as one of another class, and a missing one as no engine; no point
 * is queried either way.
 */
uint32_t xgs_obstruct(const ObstructionConfig *config, const ObstructionPoint *points, int count, ObstructionResult *results, ObstructionTick *tick)
{
    if (!tick) return OBSTRUCTION_ARGUMENTS;
    if (!config || config->abi != ABI || !points || !results || count < 0 || count > VOICES)
        return tick->status = OBSTRUCTION_ARGUMENTS;
    memset(results, 0, sizeof(ObstructionResult) * (size_t)count);
    tick->shapeCount = 0;
    tick->shapeTotal = 0;
    if (!config->engineSlot || !*config->engineSlot)
        return tick->status = OBSTRUCTION_NO_ENGINE;
    return tick->status = OBSTRUCTION_ENGINE_CLASS;
}
