/*
 * Stand-in for the OpenXR runtime and its loader (openxr_loader) on a machine without a headset.
 * It exports the functions App/OpenXrNative.cs imports, with that code's own struct layouts,
 * structure tags (App.StructureType and the raw tags OpenXRManager writes) and result codes, and
 * answers as one stereo headset at 90 Hz would. Setting XR_STANDIN_FAIL to a function's name (read
 * at each call) makes that function fail, as a runtime that has lost its headset would.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

enum {
    OK = 0, EVENT_UNAVAILABLE = 4, FRAME_DISCARDED = 9,
    ERR_VALIDATION = 0xFFFF0001u, ERR_RUNTIME = 0xFFFF0002u, ERR_HANDLE = 0xFFFF0003u,
    ERR_SIZE = 0xFFFF0004u, ERR_CALL_ORDER = 0xFFFF0006u, ERR_LIMIT = 0xFFFF0007u,
    ERR_UNSUPPORTED = 0xFFFF0008u, ERR_NOT_RUNNING = 0xFFFF0009u, ERR_RUNNING = 0xFFFF000Au,
    ERR_POSE = 0xFFFF000Bu, ERR_LAYER = 0xFFFF000Cu,
};

/* App.StructureType members and the raw tags OpenXRManager writes. */
enum {
    T_INSTANCE_CREATE = 1, T_EXTENSION = 3, T_SPACE_CREATE = 4, T_SESSION_CREATE = 5, T_FRAME_STATE = 6,
    T_SWAPCHAIN_CREATE = 8, T_PROJECTION_VIEW = 10, T_EVENT = 11, T_SESSION_BEGIN = 12,
    T_SYSTEM_GET = 13, T_VIEW_CONFIG_VIEW = 14, T_VIEW_LOCATE = 14, T_INSTANCE_PROPS = 20,
    T_SESSION_STATE = 21, T_FRAME_END = 22, T_FRAME_BEGIN = 24, T_VIEW = 25,
    T_PROJECTION_LAYER = 25, T_VIEW_STATE = 3, T_DEPTH_INFO = 7,
    T_SYSTEM_PROPS = 100001000, T_GRAPHICS_BINDING = 100001001, T_SWAPCHAIN_IMAGE = 100001001,
    T_GRAPHICS_REQUIREMENTS = 100008001,
};

enum { STATE_IDLE = 1, STATE_READY, STATE_SYNCHRONIZED, STATE_VISIBLE, STATE_FOCUSED, STATE_STOPPING };

#define SYSTEM_ID 0x5A17ull
#define EYE_WIDTH 1024
#define EYE_HEIGHT 1024
#define MAX_SIZE 4096
#define IMAGE_COUNT 3
#define PERIOD_NS 11111111u /* 90 Hz */
#define HALF_IPD 0.032f
#define EXTENSION_COUNT 2 /* the D3D12 binding and depth layers; names blank like the string table */

typedef struct { uint32_t type; void *next; } Header;
typedef struct { uint32_t type; void *next; char name[128]; uint32_t version; } ExtensionProperties;
typedef struct { char appName[128]; uint32_t appVersion; char engineName[128]; uint32_t engineVersion; uint32_t apiVersion; } ApplicationInfo;
typedef struct { uint32_t type; void *next; uint32_t flags; ApplicationInfo app; uint32_t layerCount; const char *const *layers; uint32_t extensionCount; const char *const *extensions; } InstanceCreateInfo;
typedef struct { uint32_t type; void *next; uint64_t runtimeVersion; char runtimeName[128]; } InstanceProperties;
typedef struct { uint32_t type; void *next; uint32_t formFactor; } SystemGetInfo;
typedef struct { uint32_t recommendedWidth, maxWidth, recommendedHeight, maxHeight, sampleCount; } ViewLayout;
typedef struct { uint32_t type; void *next; uint64_t systemId; uint32_t vendorId; char systemName[256]; ViewLayout graphics; uint32_t trackingWidth, trackingHeight; } SystemProperties;
typedef struct { uint32_t type; void *next; void *device; void *queue; } GraphicsBinding;
typedef struct { uint32_t type; void *next; uint32_t flags; uint64_t systemId; GraphicsBinding *binding; } SessionCreateInfo;
typedef struct { uint32_t type; void *next; uint32_t viewConfigurationType; } SessionBeginInfo;
typedef struct { float x, y, z, w; } Quat;
typedef struct { Quat orientation; float x, y, z; } Pose;
typedef struct { float left, right, up, down; } Fov;
typedef struct { uint32_t type; void *next; uint32_t spaceType; Pose pose; } SpaceCreateInfo;
typedef struct { uint32_t type; void *next; ViewLayout layout; } ViewConfigurationView;
typedef struct { uint32_t type; void *next; uint64_t flags, usage; int64_t format; uint32_t sampleCount, width, height, faceCount, arraySize, mipCount; } SwapchainCreateInfo;
typedef struct { uint32_t type; void *next; void *texture; } SwapchainImage;
typedef struct { uint32_t type; void *next; int32_t varying; } EventBuffer;
typedef struct { uint32_t type; void *next; int64_t predictedDisplayTime; int64_t predictedDisplayPeriod; uint32_t shouldRender; } FrameState;
typedef struct { uint32_t type; void *next; uint32_t viewConfigurationType; int64_t displayTime; void *space; } ViewLocateInfo;
typedef struct { uint32_t type; void *next; uint32_t flags; } ViewState;
typedef struct { uint32_t type; void *next; Pose pose; Fov fov; } View;
typedef struct { void *swapchain; int32_t x, y, width, height; uint32_t arrayIndex; } SubImage;
typedef struct { uint32_t type; void *next; SubImage *subImage; float minDepth, maxDepth, nearZ, farZ; } DepthInfo;
typedef struct { uint32_t type; DepthInfo *next; Pose pose; Fov fov; SubImage *subImage; } ProjectionView;
typedef struct { uint32_t type; void *next; uint32_t flags; void *space; uint32_t viewCount; ProjectionView *views; } ProjectionLayer;
typedef struct { uint32_t type; void *next; int64_t displayTime; uint32_t blendMode; uint32_t layerCount; ProjectionLayer **layers; } FrameEndInfo;
typedef struct { uint32_t type; void *next; uint64_t adapterLuid; uint32_t minFeatureLevel; } GraphicsRequirements;

enum { INSTANCE = 1, SESSION, SPACE, SWAPCHAIN };

typedef struct Handle {
    int kind;
    struct Handle *parent;
    int events[16], eventHead, eventCount;                    /* instance */
    int state, waited, begun;                                  /* session */
    int64_t displayTime;
    uint32_t width, height, format, acquired, waitedCount, next, released;  /* swapchain */
    void *images[IMAGE_COUNT];
} Handle;

static Handle *live[64];

static int failing(const char *name)
{
    const char *f = getenv("XR_STANDIN_FAIL");
    return f && strcmp(f, name) == 0;
}

static Handle *find(void *h, int kind)
{
    for (int i = 0; i < 64; i++)
        if (h && live[i] == h && live[i]->kind == kind) return live[i];
    return NULL;
}

static int count(int kind, Handle *parent)
{
    int n = 0;
    for (int i = 0; i < 64; i++)
        if (live[i] && live[i]->kind == kind && live[i]->parent == parent) n++;
    return n;
}

static Handle *make(int kind, Handle *parent)
{
    for (int i = 0; i < 64; i++)
        if (!live[i]) {
            live[i] = calloc(1, sizeof(Handle));
            live[i]->kind = kind;
            live[i]->parent = parent;
            return live[i];
        }
    return NULL;
}

/* Destroying a handle destroys what was made from it. */
static void destroy(Handle *h)
{
    for (int i = 0; i < 64; i++)
        if (live[i] && live[i]->parent == h) destroy(live[i]);
    for (int i = 0; i < 64; i++)
        if (live[i] == h) live[i] = NULL;
    for (int i = 0; i < IMAGE_COUNT; i++) free(h->images[i]);
    free(h);
}

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

static void post(Handle *session, int state)
{
    Handle *in = session->parent;
    session->state = state;
    if (in->eventCount == 16) return;
    in->events[(in->eventHead + in->eventCount++) % 16] = state;
}

static Handle *session_of(void *h, uint32_t *result)
{
    Handle *s = find(h, SESSION);
    *result = !s ? ERR_HANDLE : s->state < STATE_SYNCHRONIZED || s->state == STATE_STOPPING ? ERR_NOT_RUNNING : OK;
    return s;
}

EXPORT uint32_t xrEnumerateInstanceExtensionProperties(const char *layer, uint32_t capacity, uint32_t *countOut, ExtensionProperties *props)
{
    if (failing("xrEnumerateInstanceExtensionProperties")) return ERR_RUNTIME;
    if (layer || !countOut) return ERR_VALIDATION;
    *countOut = EXTENSION_COUNT;
    if (capacity == 0) return OK;
    if (capacity < EXTENSION_COUNT || !props) return ERR_SIZE;
    for (uint32_t i = 0; i < EXTENSION_COUNT; i++) {
        if (props[i].type != T_EXTENSION) return ERR_VALIDATION;
        memset(props[i].name, 0, sizeof props[i].name);
        props[i].version = 1;
    }
    return OK;
}

EXPORT uint32_t xrCreateInstance(const InstanceCreateInfo *info, void **instance)
{
    if (failing("xrCreateInstance")) return ERR_RUNTIME;
    if (!info || !instance || info->type != T_INSTANCE_CREATE) return ERR_VALIDATION;
    if (info->app.apiVersion >> 16 != 1) return ERR_UNSUPPORTED;
    if (info->layerCount != 0 || info->extensionCount > EXTENSION_COUNT) return ERR_UNSUPPORTED;
    for (uint32_t i = 0; i < info->extensionCount; i++)
        if (!info->extensions || !info->extensions[i] || info->extensions[i][0] != '\0') return ERR_UNSUPPORTED;
    if (count(INSTANCE, NULL) > 0) return ERR_LIMIT;
    *instance = make(INSTANCE, NULL);
    return *instance ? OK : ERR_LIMIT;
}

EXPORT uint32_t xrDestroyInstance(void *instance)
{
    Handle *h = find(instance, INSTANCE);
    if (!h) return ERR_HANDLE;
    destroy(h);
    return OK;
}

EXPORT uint32_t xrGetInstanceProperties(void *instance, InstanceProperties *props)
{
    if (!find(instance, INSTANCE)) return ERR_HANDLE;
    if (!props || props->type != T_INSTANCE_PROPS) return ERR_VALIDATION;
    props->runtimeVersion = 1u << 16;
    memset(props->runtimeName, 0, sizeof props->runtimeName);
    return OK;
}

EXPORT uint32_t xrGetSystem(void *instance, const SystemGetInfo *info, uint64_t *systemId)
{
    if (failing("xrGetSystem")) return ERR_RUNTIME;
    if (!find(instance, INSTANCE)) return ERR_HANDLE;
    if (!info || !systemId || info->type != T_SYSTEM_GET) return ERR_VALIDATION;
    if (info->formFactor != 1) return ERR_UNSUPPORTED;
    *systemId = SYSTEM_ID;
    return OK;
}

EXPORT uint32_t xrGetSystemProperties(void *instance, uint64_t systemId, SystemProperties *props)
{
    if (!find(instance, INSTANCE)) return ERR_HANDLE;
    if (systemId != SYSTEM_ID || !props || props->type != T_SYSTEM_PROPS) return ERR_VALIDATION;
    props->systemId = SYSTEM_ID;
    props->vendorId = 0;
    memset(props->systemName, 0, sizeof props->systemName);
    props->graphics = (ViewLayout){ EYE_WIDTH, MAX_SIZE, EYE_HEIGHT, MAX_SIZE, 1 };
    props->trackingWidth = props->trackingHeight = 1;
    return OK;
}

static uint32_t xrGetD3D12GraphicsRequirementsKHR(void *instance, uint64_t systemId, GraphicsRequirements *req)
{
    if (!find(instance, INSTANCE)) return ERR_HANDLE;
    if (systemId != SYSTEM_ID || !req || req->type != T_GRAPHICS_REQUIREMENTS) return ERR_VALIDATION;
    req->adapterLuid = 0;
    req->minFeatureLevel = 0xb000; /* feature level 11_0 */
    return OK;
}

/* Extension functions are not exported; they are handed out here by name. */
EXPORT uint32_t xrGetInstanceProcAddr(void *instance, const char *name, void (**function)(void))
{
    if (!find(instance, INSTANCE)) return ERR_HANDLE;
    if (!name || !function) return ERR_VALIDATION;
    *function = strcmp(name, "xrGetD3D12GraphicsRequirementsKHR") == 0 ? (void (*)(void))xrGetD3D12GraphicsRequirementsKHR : NULL;
    return *function ? OK : ERR_UNSUPPORTED;
}

EXPORT uint32_t xrCreateSession(void *instance, const SessionCreateInfo *info, void **session)
{
    if (failing("xrCreateSession")) return ERR_RUNTIME;
    Handle *in = find(instance, INSTANCE);
    if (!in) return ERR_HANDLE;
    if (!info || !session || info->type != T_SESSION_CREATE) return ERR_VALIDATION;
    if (info->systemId != SYSTEM_ID || !info->binding || info->binding->type != T_GRAPHICS_BINDING) return ERR_VALIDATION;
    if (!info->binding->device || !info->binding->queue) return ERR_VALIDATION;
    if (count(SESSION, in) > 0) return ERR_LIMIT;
    Handle *s = make(SESSION, in);
    if (!s) return ERR_LIMIT;
    post(s, STATE_IDLE);
    post(s, STATE_READY);
    *session = s;
    return OK;
}

EXPORT uint32_t xrDestroySession(void *session)
{
    Handle *s = find(session, SESSION);
    if (!s) return ERR_HANDLE;
    destroy(s);
    return OK;
}

EXPORT uint32_t xrBeginSession(void *session, const SessionBeginInfo *info)
{
    if (failing("xrBeginSession")) return ERR_RUNTIME;
    Handle *s = find(session, SESSION);
    if (!s) return ERR_HANDLE;
    if (!info || info->type != T_SESSION_BEGIN || info->viewConfigurationType != 1) return ERR_VALIDATION;
    if (s->state != STATE_READY) return ERR_RUNNING;
    post(s, STATE_SYNCHRONIZED);
    post(s, STATE_VISIBLE);
    post(s, STATE_FOCUSED);
    s->waited = s->begun = 0;
    return OK;
}

EXPORT uint32_t xrEndSession(void *session)
{
    uint32_t r;
    Handle *s = session_of(session, &r);
    if (r) return r;
    post(s, STATE_STOPPING);
    post(s, STATE_IDLE);
    post(s, STATE_READY);
    return OK;
}

EXPORT uint32_t xrCreateReferenceSpace(void *session, const SpaceCreateInfo *info, void **space)
{
    if (failing("xrCreateReferenceSpace")) return ERR_RUNTIME;
    Handle *s = find(session, SESSION);
    if (!s) return ERR_HANDLE;
    if (!info || !space || info->type != T_SPACE_CREATE || info->spaceType < 1 || info->spaceType > 3) return ERR_VALIDATION;
    const Quat *q = &info->pose.orientation;
    if (fabsf(q->x * q->x + q->y * q->y + q->z * q->z + q->w * q->w - 1.0f) > 0.01f) return ERR_POSE;
    *space = make(SPACE, s);
    return *space ? OK : ERR_LIMIT;
}

EXPORT uint32_t xrDestroySpace(void *space)
{
    Handle *h = find(space, SPACE);
    if (!h) return ERR_HANDLE;
    destroy(h);
    return OK;
}

EXPORT uint32_t xrEnumerateViewConfigurationViews(void *instance, uint64_t systemId, uint32_t type, uint32_t capacity, uint32_t *countOut, ViewConfigurationView *views)
{
    if (failing("xrEnumerateViewConfigurationViews")) return ERR_RUNTIME;
    if (!find(instance, INSTANCE)) return ERR_HANDLE;
    if (systemId != SYSTEM_ID || !countOut) return ERR_VALIDATION;
    if (type != 1) return ERR_UNSUPPORTED;
    *countOut = 2;
    if (capacity == 0) return OK;
    if (capacity < 2 || !views) return ERR_SIZE;
    for (int i = 0; i < 2; i++) {
        if (views[i].type != T_VIEW_CONFIG_VIEW) return ERR_VALIDATION;
        views[i].layout = (ViewLayout){ EYE_WIDTH, MAX_SIZE, EYE_HEIGHT, MAX_SIZE, 1 };
    }
    return OK;
}

EXPORT uint32_t xrCreateSwapchain(void *session, const SwapchainCreateInfo *info, void **swapchain)
{
    if (failing("xrCreateSwapchain")) return ERR_RUNTIME;
    Handle *s = find(session, SESSION);
    if (!s) return ERR_HANDLE;
    if (!info || !swapchain || info->type != T_SWAPCHAIN_CREATE) return ERR_VALIDATION;
    /* R8G8B8A8_UNORM for colour render targets, D32_FLOAT for depth stencils */
    if (!(info->format == 28 && (info->usage & 1)) && !(info->format == 40 && (info->usage & 2))) return ERR_UNSUPPORTED;
    if (info->width == 0 || info->height == 0 || info->width > MAX_SIZE || info->height > MAX_SIZE) return ERR_VALIDATION;
    if (info->sampleCount != 1 || info->faceCount != 1 || info->arraySize != 1 || info->mipCount != 1) return ERR_UNSUPPORTED;
    Handle *h = make(SWAPCHAIN, s);
    if (!h) return ERR_LIMIT;
    h->width = info->width;
    h->height = info->height;
    h->format = info->format;
    /* Unique non-zero texture pointers, each to a block of its own. */
    for (int i = 0; i < IMAGE_COUNT; i++) h->images[i] = calloc(1, 64);
    *swapchain = h;
    return OK;
}

EXPORT uint32_t xrDestroySwapchain(void *swapchain)
{
    Handle *h = find(swapchain, SWAPCHAIN);
    if (!h) return ERR_HANDLE;
    destroy(h);
    return OK;
}

EXPORT uint32_t xrEnumerateSwapchainImages(void *swapchain, uint32_t capacity, uint32_t *countOut, SwapchainImage *images)
{
    if (failing("xrEnumerateSwapchainImages")) return ERR_RUNTIME;
    Handle *h = find(swapchain, SWAPCHAIN);
    if (!h) return ERR_HANDLE;
    if (!countOut) return ERR_VALIDATION;
    *countOut = IMAGE_COUNT;
    if (capacity == 0) return OK;
    if (capacity < IMAGE_COUNT || !images) return ERR_SIZE;
    for (int i = 0; i < IMAGE_COUNT; i++) {
        if (images[i].type != T_SWAPCHAIN_IMAGE) return ERR_VALIDATION;
        images[i].texture = h->images[i];
    }
    return OK;
}

/* Images go round in order: acquire hands out the next one, wait and release take the oldest. */
EXPORT uint32_t xrAcquireSwapchainImage(void *swapchain, const void *info, uint32_t *index)
{
    if (failing("xrAcquireSwapchainImage")) return ERR_RUNTIME;
    Handle *h = find(swapchain, SWAPCHAIN);
    if (!h) return ERR_HANDLE;
    if (!index) return ERR_VALIDATION;
    if (h->acquired == IMAGE_COUNT) return ERR_CALL_ORDER;
    *index = (h->next + h->acquired++) % IMAGE_COUNT;
    return OK;
}

EXPORT uint32_t xrWaitSwapchainImage(void *swapchain, const void *info)
{
    if (failing("xrWaitSwapchainImage")) return ERR_RUNTIME;
    Handle *h = find(swapchain, SWAPCHAIN);
    if (!h) return ERR_HANDLE;
    if (h->waitedCount == h->acquired) return ERR_CALL_ORDER;
    h->waitedCount++;
    return OK;
}

EXPORT uint32_t xrReleaseSwapchainImage(void *swapchain, const void *info)
{
    Handle *h = find(swapchain, SWAPCHAIN);
    if (!h) return ERR_HANDLE;
    if (h->waitedCount == 0) return ERR_CALL_ORDER;
    h->waitedCount--;
    h->acquired--;
    h->next = (h->next + 1) % IMAGE_COUNT;
    h->released = 1;
    return OK;
}

/* Blocks until the next frame slot begins, then predicts its display one period later. */
EXPORT uint32_t xrWaitFrame(void *session, const void *info, FrameState *state)
{
    uint32_t r;
    if (failing("xrWaitFrame")) return ERR_RUNTIME;
    Handle *s = session_of(session, &r);
    if (r) return r;
    if (!state || state->type != T_FRAME_STATE) return ERR_VALIDATION;
    int64_t now = now_ns();
    s->displayTime = s->displayTime ? s->displayTime + PERIOD_NS : now + PERIOD_NS;
    while (s->displayTime < now + PERIOD_NS / 2) s->displayTime += PERIOD_NS;
    struct timespec wake = { (s->displayTime - PERIOD_NS) / 1000000000, (s->displayTime - PERIOD_NS) % 1000000000 };
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &wake, NULL);
    state->predictedDisplayTime = s->displayTime;
    state->predictedDisplayPeriod = PERIOD_NS;
    state->shouldRender = s->state == STATE_VISIBLE || s->state == STATE_FOCUSED;
    s->waited = 1;
    return OK;
}

EXPORT uint32_t xrBeginFrame(void *session, const Header *info)
{
    uint32_t r;
    if (failing("xrBeginFrame")) return ERR_RUNTIME;
    Handle *s = session_of(session, &r);
    if (r) return r;
    if (!info || info->type != T_FRAME_BEGIN) return ERR_VALIDATION;
    if (!s->waited) return ERR_CALL_ORDER;
    s->waited = 0;
    if (s->begun) return FRAME_DISCARDED; /* the frame begun and never ended is dropped */
    s->begun = 1;
    return OK;
}

static int sub_image_ok(const SubImage *sub)
{
    Handle *h = sub ? find(sub->swapchain, SWAPCHAIN) : NULL;
    return h && h->released && sub->x >= 0 && sub->y >= 0 && sub->width > 0 && sub->height > 0 &&
           (uint32_t)(sub->x + sub->width) <= h->width && (uint32_t)(sub->y + sub->height) <= h->height &&
           sub->arrayIndex == 0;
}

EXPORT uint32_t xrEndFrame(void *session, const FrameEndInfo *info)
{
    uint32_t r;
    if (failing("xrEndFrame")) return ERR_RUNTIME;
    Handle *s = session_of(session, &r);
    if (r) return r;
    if (!info || info->type != T_FRAME_END || info->blendMode != 1) return ERR_VALIDATION;
    if (!s->begun) return ERR_CALL_ORDER;
    if (info->displayTime != s->displayTime) return ERR_VALIDATION;
    s->begun = 0;
    for (uint32_t i = 0; i < info->layerCount; i++) {
        const ProjectionLayer *l = info->layers ? info->layers[i] : NULL;
        if (!l || l->type != T_PROJECTION_LAYER || !find(l->space, SPACE) || l->viewCount != 2 || !l->views) return ERR_LAYER;
        for (int v = 0; v < 2; v++) {
            const ProjectionView *pv = &l->views[v];
            if (pv->type != T_PROJECTION_VIEW || !sub_image_ok(pv->subImage)) return ERR_LAYER;
            if (pv->next && (pv->next->type != T_DEPTH_INFO || !pv->next->subImage || !find(pv->next->subImage->swapchain, SWAPCHAIN))) return ERR_LAYER;
        }
    }
    return OK;
}

/* Two eyes HALF_IPD either side of a head at the space's origin, each with a 90 degree view. */
EXPORT uint32_t xrLocateViews(void *session, const ViewLocateInfo *info, ViewState *state, uint32_t capacity, uint32_t *countOut, View *views)
{
    uint32_t r;
    if (failing("xrLocateViews")) return ERR_RUNTIME;
    session_of(session, &r);
    if (r) return r;
    if (!info || !state || !countOut || info->type != T_VIEW_LOCATE || info->viewConfigurationType != 1) return ERR_VALIDATION;
    if (!find(info->space, SPACE) || info->displayTime <= 0) return ERR_VALIDATION;
    *countOut = 2;
    state->type = T_VIEW_STATE;
    state->next = NULL;
    state->flags = 1 | 2 | 8 | 16;
    if (capacity == 0) return OK;
    if (capacity < 2 || !views) return ERR_SIZE;
    for (int i = 0; i < 2; i++) {
        if (views[i].type != T_VIEW) return ERR_VALIDATION;
        views[i].pose = (Pose){ { 0, 0, 0, 1 }, i == 0 ? -HALF_IPD : HALF_IPD, 0, 0 };
        views[i].fov = (Fov){ -0.785398f, 0.785398f, 0.785398f, -0.785398f };
    }
    return OK;
}

/* Hands out the session state changes in order; EVENT_UNAVAILABLE once the queue is empty. */
EXPORT uint32_t xrPollEvent(void *instance, EventBuffer *event)
{
    Handle *in = find(instance, INSTANCE);
    if (!in) return ERR_HANDLE;
    if (!event || event->type != T_EVENT) return ERR_VALIDATION;
    if (in->eventCount == 0) return EVENT_UNAVAILABLE;
    event->type = T_SESSION_STATE;
    event->next = NULL;
    event->varying = in->events[in->eventHead];
    in->eventHead = (in->eventHead + 1) % 16;
    in->eventCount--;
    return OK;
}
