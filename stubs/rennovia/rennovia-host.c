/* Engine stand-in (stubs/): plain RENNOVIA device host that embeds Mono; not the engine's or the device maker's code.
 *
 * Usage:  rennovia-host PROGRAM.exe [ARGS...]   loads PROGRAM.exe into Mono and runs its Main with ARGS;
 *         the exit code is Main's.  Build:  gcc -O2 -o rennovia-host rennovia-host.c $(pkg-config --cflags --libs mono-2)
 *
 * Settings (environment, read once at start):
 *   RENNOVIA_DISPLAYS         number of virtual displays, ids 0..N-1 (default 2)
 *   RENNOVIA_PACKAGES         installed third-party packages, comma-separated (default none)
 *   RENNOVIA_SYSTEM_PACKAGES  installed system packages, comma-separated (default none); at most 64 packages in all
 *   RENNOVIA_TOUCH_LOG        if set, a file to which every accepted touch batch is appended as one line:
 *                             "PACKAGE display D touch T batch B: TOUCHES"
 *
 * The device, in memory:
 *   - Until StartProxyService (which returns true) the proxy is down: GetVirtualDisplayCount gives 0, texture
 *     queries give 0, and starts, stops, touches and requests are dropped without a reply.
 *   - Every display is 1280x720. One app runs per display.
 *   - StartApp(package, display): an installed package starts there; an app already on that display, or this app on
 *     another display, gets Stopped first. Events: Started, then Foreground, with the display id. The app's
 *     texture record is filled (display id, 1280x720, a new touch id, touch region 1280x720) and it gets a new
 *     texture name. Each package keeps one record at a fixed address for the host's life, so a pointer kept
 *     after StopApp reads the app's last values.
 *     Starting an app that is already in front on that display sends Foreground only.
 *     A package that is not installed: one event, Uninstalled (3), with the display asked for; nothing starts.
 *     A display id outside 0..N-1: one event with state code 0 (subscribers see Unknown); nothing starts.
 *   - StopApp(package): a running app gets Stopped (with its display id); otherwise nothing.
 *   - GetRennoviaTexturePtr[ByVd]: address of the running app's texture record (what RennoviaTexture reads),
 *     0 if none. GetRennoviaTexture[ByVd]: its texture name (a number, not an address), 0 if none.
 *     A RennoviaTexture property read through a zero pointer throws NullReferenceException.
 *   - ProcessTouches(package, touches): kept (counted, and logged as above) for a running app; dropped otherwise.
 *   - RequestInstalledPackageList(thirdpartyOnly): replies with the names, comma-separated in settings order
 *     (system packages left out when thirdpartyOnly); an empty list is sent as null.
 *   - RequestAppState(package): replies with its last state: Installed (1) until started, then Foreground (7) or
 *     Stopped (6); 0 for a package that is not installed.
 *   Replies and events are delivered at once, on the calling thread, before the call returns.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>
#include <mono/metadata/exception.h>

enum { Unknown = 0, Installed = 1, Uninstalled = 3, Started = 5, Stopped = 6, Foreground = 7 };
enum { DisplayWidth = 1280, DisplayHeight = 720, MaxPackages = 64 };

typedef struct
{
    uint32_t display_id;
    int32_t width, height, touch_id, touch_region_width, touch_region_height;
} TextureRecord;

typedef struct
{
    char name[128];
    int system, state, running, display, texture_name, touch_batches;
    TextureRecord texture;
} Package;

static Package packages[MaxPackages];
static int package_count, display_count = 2, proxy_started, next_touch_id = 1, next_texture_name = 1;
static const char *touch_log;
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static void add_packages(const char *list, int system)
{
    char *copy = strdup(list ? list : ""), *save = NULL;
    for (char *name = strtok_r(copy, ",", &save); name && package_count < MaxPackages; name = strtok_r(NULL, ",", &save))
    {
        Package *p = &packages[package_count++];
        snprintf(p->name, sizeof p->name, "%s", name);
        p->system = system;
        p->state = Installed;
    }
    free(copy);
}

static Package *find_package(MonoString *name)
{
    if (!name)
        return NULL;
    char *utf8 = mono_string_to_utf8(name);
    Package *found = NULL;
    for (int i = 0; i < package_count && !found; i++)
        if (strcmp(packages[i].name, utf8) == 0)
            found = &packages[i];
    mono_free(utf8);
    return found;
}

static Package *app_on_display(int display)
{
    for (int i = 0; i < package_count; i++)
        if (packages[i].running && packages[i].display == display)
            return &packages[i];
    return NULL;
}

/* Calls one of RennoviaExternalTexture's [RequiredByNativeCode] methods; an exception from a subscriber is printed. */
static void call_back(const char *method, int argc, void **args)
{
    static MonoClass *api;
    if (!api)
    {
        MonoAssembly *assembly = mono_assembly_loaded(mono_assembly_name_new("UnityEngine.Rennovia"));
        api = mono_class_from_name(mono_assembly_get_image(assembly), "UnityEngine", "RennoviaExternalTexture");
    }
    MonoObject *exception = NULL;
    mono_runtime_invoke(mono_class_get_method_from_name(api, method, argc), NULL, args, &exception);
    if (exception)
        mono_print_unhandled_exception(exception);
}

static MonoString *new_string(const char *text)
{
    return text ? mono_string_new(mono_domain_get(), text) : NULL;
}

static void send_state(MonoString *package, int state, int display)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    uint64_t ms = (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
    void *args[] = { package, &state, &display, &ms };
    call_back("ForwardStateFromNative", 4, args);
}

static void stop(Package *p)
{
    p->running = 0;
    p->state = Stopped;
    send_state(new_string(p->name), Stopped, p->display);
}

static MonoBoolean StartProxyService(void)
{
    pthread_mutex_lock(&lock);
    proxy_started = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

static int32_t GetVirtualDisplayCount(void)
{
    return proxy_started ? display_count : 0;
}

static void StartAppInternal(MonoString *name, int32_t display)
{
    pthread_mutex_lock(&lock);
    Package *p = proxy_started ? find_package(name) : NULL;
    if (!proxy_started)
        ;
    else if (!p)
        send_state(name, Uninstalled, display);
    else if (display < 0 || display >= display_count)
        send_state(name, Unknown, display);
    else if (p->running && p->display == display)
        send_state(name, Foreground, display);
    else
    {
        if (p->running)
            stop(p);
        Package *other = app_on_display(display);
        if (other)
            stop(other);
        p->texture = (TextureRecord){ (uint32_t)display, DisplayWidth, DisplayHeight, next_touch_id++, DisplayWidth, DisplayHeight };
        p->texture_name = next_texture_name++;
        p->running = 1;
        p->display = display;
        p->touch_batches = 0;
        p->state = Started;
        send_state(name, Started, display);
        p->state = Foreground;
        send_state(name, Foreground, display);
    }
    pthread_mutex_unlock(&lock);
}

static void StopAppInternal(MonoString *name)
{
    pthread_mutex_lock(&lock);
    Package *p = proxy_started ? find_package(name) : NULL;
    if (p && p->running)
        stop(p);
    pthread_mutex_unlock(&lock);
}

static Package *running_app(MonoString *name)
{
    Package *p = proxy_started ? find_package(name) : NULL;
    return p && p->running ? p : NULL;
}

static Package *running_on_display(int32_t display)
{
    return proxy_started ? app_on_display(display) : NULL;
}

static intptr_t GetRennoviaTextureInternal(MonoString *name)
{
    pthread_mutex_lock(&lock);
    Package *p = running_app(name);
    pthread_mutex_unlock(&lock);
    return p ? p->texture_name : 0;
}

static intptr_t GetRennoviaTexturePtrInternal(MonoString *name)
{
    pthread_mutex_lock(&lock);
    Package *p = running_app(name);
    pthread_mutex_unlock(&lock);
    return p ? (intptr_t)&p->texture : 0;
}

static intptr_t GetRennoviaTextureByVdInternal(int32_t display)
{
    pthread_mutex_lock(&lock);
    Package *p = running_on_display(display);
    pthread_mutex_unlock(&lock);
    return p ? p->texture_name : 0;
}

static intptr_t GetRennoviaTexturePtrByVdInternal(int32_t display)
{
    pthread_mutex_lock(&lock);
    Package *p = running_on_display(display);
    pthread_mutex_unlock(&lock);
    return p ? (intptr_t)&p->texture : 0;
}

static void ProcessTouchesInternal(MonoString *name, MonoString *touches)
{
    pthread_mutex_lock(&lock);
    Package *p = running_app(name);
    if (p)
    {
        p->touch_batches++;
        FILE *log = touch_log ? fopen(touch_log, "a") : NULL;
        if (log)
        {
            char *text = touches ? mono_string_to_utf8(touches) : NULL;
            fprintf(log, "%s display %d touch %d batch %d: %s\n", p->name, p->display, p->texture.touch_id,
                p->touch_batches, text ? text : "");
            mono_free(text);
            fclose(log);
        }
    }
    pthread_mutex_unlock(&lock);
}

static void RequestInstalledPackageList(MonoBoolean thirdparty_only)
{
    pthread_mutex_lock(&lock);
    if (proxy_started)
    {
        char list[MaxPackages * sizeof packages[0].name] = "";
        for (int i = 0; i < package_count; i++)
            if (!(thirdparty_only && packages[i].system))
                strcat(strcat(list, *list ? "," : ""), packages[i].name);
        void *args[] = { &thirdparty_only, new_string(*list ? list : NULL) };
        call_back("ForwardPackageListFromNative", 2, args);
    }
    pthread_mutex_unlock(&lock);
}

static void RequestAppState(MonoString *name)
{
    pthread_mutex_lock(&lock);
    if (proxy_started)
    {
        Package *p = find_package(name);
        int32_t state = p ? p->state : Unknown;
        void *args[] = { name, &state };
        call_back("ForwardAppStateFromNative", 2, args);
    }
    pthread_mutex_unlock(&lock);
}

/* RennoviaTexture's property getters read the record that the object's m_Ptr points at. */
static TextureRecord *record_of(MonoObject *self)
{
    static MonoClassField *field;
    if (!field)
        field = mono_class_get_field_from_name(mono_object_get_class(self), "m_Ptr");
    TextureRecord *t = NULL;
    mono_field_get_value(self, field, &t);
    if (!t)
        mono_raise_exception(mono_get_exception_null_reference());
    return t;
}

static uint32_t get_displayId(MonoObject *self) { return record_of(self)->display_id; }
static int32_t get_width(MonoObject *self) { return record_of(self)->width; }
static int32_t get_height(MonoObject *self) { return record_of(self)->height; }
static int32_t get_touchId(MonoObject *self) { return record_of(self)->touch_id; }
static int32_t get_touchRegionWidth(MonoObject *self) { return record_of(self)->touch_region_width; }
static int32_t get_touchRegionHeight(MonoObject *self) { return record_of(self)->touch_region_height; }

int main(int argc, char **argv)
{
    if (argc < 2)
    {
        fprintf(stderr, "usage: %s PROGRAM.exe [ARGS...]\n", argv[0]);
        return 2;
    }
    if (getenv("RENNOVIA_DISPLAYS"))
        display_count = atoi(getenv("RENNOVIA_DISPLAYS"));
    add_packages(getenv("RENNOVIA_PACKAGES"), 0);
    add_packages(getenv("RENNOVIA_SYSTEM_PACKAGES"), 1);
    touch_log = getenv("RENNOVIA_TOUCH_LOG");

    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(argv[1]);
#define API(name) mono_add_internal_call("UnityEngine.RennoviaExternalTexture::" #name, (const void *)name)
#define TEXTURE(name) mono_add_internal_call("UnityEngine.RennoviaTexture::" #name, (const void *)name)
    API(StartProxyService);
    API(GetRennoviaTextureInternal);
    API(GetRennoviaTexturePtrInternal);
    API(GetRennoviaTextureByVdInternal);
    API(GetRennoviaTexturePtrByVdInternal);
    API(ProcessTouchesInternal);
    API(GetVirtualDisplayCount);
    API(StartAppInternal);
    API(StopAppInternal);
    API(RequestInstalledPackageList);
    API(RequestAppState);
    TEXTURE(get_displayId);
    TEXTURE(get_width);
    TEXTURE(get_height);
    TEXTURE(get_touchId);
    TEXTURE(get_touchRegionWidth);
    TEXTURE(get_touchRegionHeight);

    MonoAssembly *assembly = mono_domain_assembly_open(domain, argv[1]);
    if (!assembly)
    {
        fprintf(stderr, "rennovia-host: cannot load %s\n", argv[1]);
        return 2;
    }
    int code = mono_jit_exec(domain, assembly, argc - 1, argv + 1);
    mono_jit_cleanup(domain);
    return code;
}
