/*
 * Stand-in for Steam Audio (phonon.dll), the renderer the plugin loads from its own folder.
 * It exports the entry points the plugin binds and does a plain left/right placement: the mono
 * input goes to two channels with equal-power gains taken from the direction's x (listener
 * right), widened toward the centre as spatialBlend falls. No head-related filtering, no tail.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef enum { IPL_STATUS_SUCCESS = 0, IPL_STATUS_FAILURE = 1, IPL_STATUS_OUTOFMEMORY = 2 } IPLerror;
typedef enum { IPL_AUDIOEFFECTSTATE_TAILREMAINING = 0, IPL_AUDIOEFFECTSTATE_TAILCOMPLETE = 1 } IPLAudioEffectState;

typedef struct { float x, y, z; } IPLVector3;
typedef struct { uint32_t version; void *log, *allocate, *release; int simd; int flags; } IPLContextSettings;
typedef struct { int samplingRate; int frameSize; } IPLAudioSettings;
typedef struct { int type; const char *sofaFileName; const void *sofaData; int sofaDataSize; float volume; int normType; } IPLHRTFSettings;
typedef struct { void *hrtf; } IPLBinauralEffectSettings;
typedef struct { IPLVector3 direction; int interpolation; float spatialBlend; void *hrtf; float *peakDelays; } IPLBinauralEffectParams;
typedef struct { int numChannels; int numSamples; float **data; } IPLAudioBuffer;

typedef struct { int references; } Context;
typedef struct { int samplingRate; int frameSize; float volume; } Hrtf;
typedef struct { int frameSize; Hrtf *hrtf; } Effect;

IPLerror iplContextCreate(IPLContextSettings *settings, Context **context)
{
    if (!settings || !context) return IPL_STATUS_FAILURE;
    *context = calloc(1, sizeof(Context));
    return *context ? IPL_STATUS_SUCCESS : IPL_STATUS_OUTOFMEMORY;
}

void iplContextRelease(Context **context)
{
    if (context && *context) { free(*context); *context = NULL; }
}

IPLerror iplHRTFCreate(Context *context, IPLAudioSettings *audio, IPLHRTFSettings *settings, Hrtf **hrtf)
{
    if (!context || !audio || !settings || !hrtf || audio->frameSize <= 0) return IPL_STATUS_FAILURE;
    Hrtf *made = calloc(1, sizeof(Hrtf));
    if (!made) return IPL_STATUS_OUTOFMEMORY;
    made->samplingRate = audio->samplingRate;
    made->frameSize = audio->frameSize;
    made->volume = settings->volume;
    *hrtf = made;
    return IPL_STATUS_SUCCESS;
}

void iplHRTFRelease(Hrtf **hrtf)
{
    if (hrtf && *hrtf) { free(*hrtf); *hrtf = NULL; }
}

IPLerror iplBinauralEffectCreate(Context *context, IPLAudioSettings *audio, IPLBinauralEffectSettings *settings, Effect **effect)
{
    if (!context || !audio || !settings || !settings->hrtf || !effect) return IPL_STATUS_FAILURE;
    Effect *made = calloc(1, sizeof(Effect));
    if (!made) return IPL_STATUS_OUTOFMEMORY;
    made->frameSize = audio->frameSize;
    made->hrtf = settings->hrtf;
    *effect = made;
    return IPL_STATUS_SUCCESS;
}

void iplBinauralEffectRelease(Effect **effect)
{
    if (effect && *effect) { free(*effect); *effect = NULL; }
}

void iplBinauralEffectReset(Effect *effect)
{
    (void)effect; /* the placement keeps no history */
}

IPLAudioEffectState iplBinauralEffectApply(Effect *effect, IPLBinauralEffectParams *params, IPLAudioBuffer *in, IPLAudioBuffer *out)
{
    if (!effect || !params || !in || !out || in->numChannels < 1 || out->numChannels < 2)
        return IPL_AUDIOEFFECTSTATE_TAILCOMPLETE;
    float x = params->direction.x, y = params->direction.y, z = params->direction.z;
    float length = sqrtf(x * x + y * y + z * z);
    float side = length > 0.0f ? x / length : 0.0f;
    float blend = params->spatialBlend < 0.0f ? 0.0f : params->spatialBlend > 1.0f ? 1.0f : params->spatialBlend;
    side *= blend;
    float volume = effect->hrtf ? effect->hrtf->volume : 1.0f;
    float left = sqrtf(0.5f * (1.0f - side)) * volume;
    float right = sqrtf(0.5f * (1.0f + side)) * volume;
    int samples = in->numSamples < out->numSamples ? in->numSamples : out->numSamples;
    for (int i = 0; i < samples; i++)
    {
        float sample = in->data[0][i];
        out->data[0][i] = sample * left;
        out->data[1][i] = sample * right;
    }
    return IPL_AUDIOEFFECTSTATE_TAILCOMPLETE;
}

int iplBinauralEffectGetTailSize(Effect *effect)
{
    return effect ? 0 : -1;
}

IPLAudioEffectState iplBinauralEffectGetTail(Effect *effect, IPLAudioBuffer *out)
{
    if (effect && out)
        for (int c = 0; c < out->numChannels; c++)
            memset(out->data[c], 0, sizeof(float) * (size_t)out->numSamples);
    return IPL_AUDIOEFFECTSTATE_TAILCOMPLETE;
}

IPLerror iplAudioBufferAllocate(Context *context, int channels, int samples, IPLAudioBuffer *buffer)
{
    if (!context || !buffer || channels <= 0 || samples <= 0) return IPL_STATUS_FAILURE;
    float **data = calloc((size_t)channels, sizeof(float *));
    if (!data) return IPL_STATUS_OUTOFMEMORY;
    for (int c = 0; c < channels; c++)
    {
        data[c] = calloc((size_t)samples, sizeof(float));
        if (!data[c])
        {
            while (c-- > 0) free(data[c]);
            free(data);
            return IPL_STATUS_OUTOFMEMORY;
        }
    }
    buffer->numChannels = channels;
    buffer->numSamples = samples;
    buffer->data = data;
    return IPL_STATUS_SUCCESS;
}

void iplAudioBufferFree(Context *context, IPLAudioBuffer *buffer)
{
    (void)context;
    if (!buffer || !buffer->data) return;
    for (int c = 0; c < buffer->numChannels; c++) free(buffer->data[c]);
    free(buffer->data);
    buffer->data = NULL;
    buffer->numChannels = 0;
    buffer->numSamples = 0;
}
