/* Stand-in for NGXBridge, the graphics module's native bridge to the GPU vendor's NGX runtime.
 *
 * How it is reached: src/REPOFidelity/Upscalers/NGXBridge.cs declares the bridge's functions as
 * [DllImport("NGXBridge")] static extern. NGXBridge.targets (imported by stubs/Stubs.csproj) compiles
 * this file with the C compiler into libNGXBridge.so and copies it into the output folder of every
 * project that uses the stand-ins, beside the plug-in, where the real library sits. .NET loads it there,
 * so NeuralRenderer's own code runs unchanged.
 *
 * What it does: one session on a stand-in device; the model "loads" once the session is open; features
 * are handles that keep their working size; every call checks its arguments as the bridge does
 * and answers with the NGX result codes. There is no GPU: no image work is done, and the GPU time
 * reported is the time the call took. The NGXBridge_Host* functions are for the tests and the example. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define SUCCESS 1
#define FEATURE_NOT_FOUND ((int)0xBAD00004u)
#define INVALID_PARAMETER ((int)0xBAD00005u)
#define NOT_INITIALIZED ((int)0xBAD00007u)
#define MISSING_INPUT ((int)0xBAD0000Au)
#define OUT_OF_GPU_MEMORY ((int)0xBAD0000Du)

typedef struct Feature {
    uint32_t renderW, renderH;
    int64_t evals;
    struct Feature *next;
} Feature;

static int session, neuralReady, lastInit = NOT_INITIALIZED;
static char reason[256] = "not initialized";
static Feature *features;
static float lastMs[2];

static double nowMs(void) {
    struct timespec t;
    timespec_get(&t, TIME_UTC);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static Feature *find(void *handle) {
    for (Feature *f = features; f; f = f->next)
        if (f == handle) return f;
    return NULL;
}

EXPORT int NGXBridge_Init(const char *appDataPath) {
    if (!appDataPath || !*appDataPath) return INVALID_PARAMETER;
    session = 1;
    return SUCCESS;
}

EXPORT int NGXBridge_NeuralInit(void) {
    if (!session) {
        lastInit = NOT_INITIALIZED;
        snprintf(reason, sizeof reason, "no NGX session");
        return 0;
    }
    neuralReady = 1;
    lastInit = SUCCESS;
    snprintf(reason, sizeof reason, "ready");
    return SUCCESS;
}

EXPORT void NGXBridge_NeuralReason(char *buffer, int capacity) {
    if (buffer && capacity > 0) snprintf(buffer, (size_t)capacity, "%s", reason);
}

EXPORT int NGXBridge_NeuralLastInitResult(void) { return lastInit; }

EXPORT void NGXBridge_ClearSharedCache(void) {}

/* Sizes must be set, the input no larger than the output and no more than maxRatio times smaller
 * on either side; the style is 0 to 2. */
EXPORT void *NGXBridge_NeuralCreate(uint32_t outW, uint32_t outH, uint32_t renderW, uint32_t renderH, uint32_t style,
                                    float intensity, float detail, float lighting, int autoMask, float maxRatio, int *result) {
    int dummy;
    if (!result) result = &dummy;
    if (!neuralReady) { *result = NOT_INITIALIZED; return NULL; }
    if (!outW || !outH || !renderW || !renderH || renderW > outW || renderH > outH || style > 2 || maxRatio < 1.0f ||
        (float)outW / renderW > maxRatio || (float)outH / renderH > maxRatio) {
        *result = INVALID_PARAMETER;
        return NULL;
    }
    Feature *f = calloc(1, sizeof *f);
    if (!f) { *result = OUT_OF_GPU_MEMORY; return NULL; }
    f->renderW = renderW; f->renderH = renderH;
    (void)intensity; (void)detail; (void)lighting; (void)autoMask;
    f->next = features;
    features = f;
    *result = SUCCESS;
    return f;
}

EXPORT void NGXBridge_NeuralSetGain(float value) { (void)value; }

EXPORT int NGXBridge_NeuralEval(void *handle, void *color, void *depth, void *motion, void *output, uint32_t renderW,
                                uint32_t renderH, float motionScaleX, float motionScaleY, int reversedDepth, int reset) {
    double start = nowMs();
    Feature *f = find(handle);
    (void)motionScaleX; (void)motionScaleY; (void)reversedDepth; (void)reset;
    if (!f) return FEATURE_NOT_FOUND;
    if (!color || !depth || !motion || !output) return MISSING_INPUT;
    if (renderW != f->renderW || renderH != f->renderH) return INVALID_PARAMETER;
    f->evals++;
    lastMs[1] = (float)(nowMs() - start);
    return SUCCESS;
}

EXPORT float NGXBridge_LastGpuMs(int timing) { return timing >= 0 && timing < 2 ? lastMs[timing] : 0.0f; }

EXPORT void NGXBridge_NeuralRelease(void *handle) {
    for (Feature **p = &features; *p; p = &(*p)->next) {
        if (*p == handle) {
            Feature *f = *p;
            *p = f->next;
            free(f);
            return;
        }
    }
}

/* ---- for the tests ---- */

EXPORT int NGXBridge_HostFeatureCount(void) {
    int n = 0;
    for (Feature *f = features; f; f = f->next) n++;
    return n;
}

/* Evaluations of all live features. */
EXPORT int64_t NGXBridge_HostEvals(void) {
    int64_t n = 0;
    for (Feature *f = features; f; f = f->next) n += f->evals;
    return n;
}
