/*
 * Stand-in for the game's il2cpp runtime (GameAssembly): the C source of libGameAssembly.so.
 *
 * It exports the functions of src/Il2CppNative.cs that the plug-in and the host call, with the
 * same signatures. It holds no
 * game classes. What it does for real is what any il2cpp runtime does for any program: strings
 * (UTF-16 inside), objects of its few classes, boxing, arrays, fields, method calls through
 * il2cpp_runtime_invoke and GC handles. Its classes are only the ones the plug-in's own start
 * needs: UnityEngine.EventSystems.EventSystem with its per-frame Update (the method installHook
 * detours; the host calls it every frame) and UnityEngine.SceneManagement's SceneManager and Scene
 * (what becomeReady reads to see the store scene, which is the scene loaded here), the selected
 * locale of Unity's localisation (what followGameLanguage reads; German here), plus the corlib
 * classes those use. Every other lookup answers "not found" (zero), as a game without that
 * class would. Nothing is ever collected: objects live as long as the process.
 *
 * Built by stubs/GameAssembly/GameAssembly.targets with the machine's C compiler.
 */
#include <pthread.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* Il2CppTypeEnum values and attribute bits from the metadata headers */
enum { T_VOID = 0x01, T_I4 = 0x08, T_STRING = 0x0e, T_VALUETYPE = 0x11, T_CLASS = 0x12,
       T_OBJECT = 0x1c, T_SZARRAY = 0x1d };
enum { M_PRIVATE = 0x1, M_FAMILY = 0x4, M_PUBLIC = 0x6, M_STATIC = 0x10, M_VIRTUAL = 0x40,
       M_HIDEBYSIG = 0x80, MI_INTERNAL_CALL = 0x1000 };
enum { F_PRIVATE = 0x1, F_STATIC = 0x10 };

typedef struct Il2CppClass Il2CppClass;
typedef struct MethodInfo MethodInfo;
typedef struct Il2CppObject { Il2CppClass *klass; void *monitor; } Il2CppObject;
typedef struct Il2CppType { Il2CppClass *klass; int type; } Il2CppType;
typedef struct Il2CppString { Il2CppObject obj; int32_t length; uint16_t chars[]; } Il2CppString;
/* max_length sits three pointers in and the elements start at four, as the plug-in reads them */
typedef struct Il2CppArray { Il2CppObject obj; void *bounds; uintptr_t max_length; } Il2CppArray;
typedef struct Il2CppReflectionType { Il2CppObject obj; const Il2CppType *type; } Il2CppReflectionType;

/* Calls methodPointer with the arguments of runtime_invoke and boxes a value-type result. */
typedef Il2CppObject *(*Invoker)(const MethodInfo *m, void *obj, void **args);

struct MethodInfo {
    void *methodPointer; /* first, as in il2cpp: installHook reads it from here */
    const char *name;
    Il2CppClass *klass;
    const Il2CppType *ret;
    const Il2CppType *const *params;
    uint32_t argc, flags, iflags;
    Invoker invoke;
};

typedef struct FieldInfo {
    const char *name;
    const Il2CppType *type;
    Il2CppClass *parent;
    int32_t offset; /* from the start of the object header */
    int flags;
} FieldInfo;

struct Il2CppClass {
    const char *ns, *name;
    Il2CppClass *parent;
    Il2CppType byval;
    bool valuetype, is_enum;
    uint32_t instance_size; /* header included, as in il2cpp */
    MethodInfo *methods; uint32_t method_count;
    FieldInfo *fields; uint32_t field_count;
    void *static_data;
    Il2CppClass *element; /* arrays only */
    Il2CppClass *array; /* the class of arrays of this class, made on first use */
    Il2CppReflectionType *type_object;
};

typedef struct Il2CppImage { const char *name; Il2CppClass *const *classes; size_t class_count; } Il2CppImage;
typedef struct Il2CppAssembly { const Il2CppImage *image; } Il2CppAssembly;
typedef struct Il2CppDomain { const char *name; } Il2CppDomain;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- corlib ------------------------------------------------------------------------------ */
#define HDR ((uint32_t)sizeof(Il2CppObject))
static Il2CppClass k_object = { "System", "Object", NULL, { &k_object, T_OBJECT }, .instance_size = HDR };
static Il2CppClass k_valuetype = { "System", "ValueType", &k_object, { &k_valuetype, T_CLASS }, .instance_size = HDR };
static Il2CppClass k_void = { "System", "Void", &k_valuetype, { &k_void, T_VOID }, true, .instance_size = HDR };
static Il2CppClass k_int32 = { "System", "Int32", &k_valuetype, { &k_int32, T_I4 }, true, .instance_size = HDR + 4 };
static Il2CppClass k_string = { "System", "String", &k_object, { &k_string, T_STRING }, .instance_size = sizeof(Il2CppString) };
static Il2CppClass k_type = { "System", "Type", &k_object, { &k_type, T_CLASS }, .instance_size = sizeof(Il2CppReflectionType) };
static Il2CppClass k_runtimetype = { "System", "RuntimeType", &k_type, { &k_runtimetype, T_CLASS }, .instance_size = sizeof(Il2CppReflectionType) };
static Il2CppClass k_array = { "System", "Array", &k_object, { &k_array, T_CLASS }, .instance_size = sizeof(Il2CppArray) };

/* ---- objects and strings ----------------------------------------------------------------- */
EXPORT Il2CppObject *il2cpp_object_new(const Il2CppClass *klass)
{
    if (!klass) return NULL;
    Il2CppObject *o = calloc(1, klass->instance_size < HDR ? HDR : klass->instance_size);
    if (o) o->klass = (Il2CppClass *)klass;
    return o;
}

EXPORT void *il2cpp_object_unbox(Il2CppObject *obj) { return obj ? (char *)obj + HDR : NULL; }
EXPORT Il2CppClass *il2cpp_object_get_class(Il2CppObject *obj) { return obj ? obj->klass : NULL; }

static Il2CppObject *box(Il2CppClass *klass, const void *value)
{
    Il2CppObject *o = il2cpp_object_new(klass);
    if (o) memcpy(il2cpp_object_unbox(o), value, klass->instance_size - HDR);
    return o;
}

static Il2CppString *string_alloc(int32_t length)
{
    Il2CppString *s = calloc(1, sizeof(Il2CppString) + ((size_t)length + 1) * 2);
    if (!s) return NULL;
    s->obj.klass = &k_string;
    s->length = length;
    return s;
}

/* UTF-8 in, UTF-16 inside; a broken sequence becomes U+FFFD */
EXPORT Il2CppString *il2cpp_string_new(const char *str)
{
    if (!str) return NULL;
    const unsigned char *p = (const unsigned char *)str;
    Il2CppString *s = string_alloc((int32_t)strlen(str)); /* never more units than bytes */
    if (!s) return NULL;
    int32_t n = 0;
    while (*p) {
        uint32_t c = *p++, more = 0;
        if (c < 0x80) more = 0;
        else if (c < 0xc0 || c >= 0xf8) c = 0xfffd;
        else if (c < 0xe0) { c &= 0x1f; more = 1; }
        else if (c < 0xf0) { c &= 0x0f; more = 2; }
        else { c &= 0x07; more = 3; }
        for (; more && (*p & 0xc0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3f);
        if (more || c > 0x10ffff || (c >= 0xd800 && c < 0xe000)) c = 0xfffd;
        if (c >= 0x10000) { c -= 0x10000; s->chars[n++] = (uint16_t)(0xd800 | (c >> 10)); c = 0xdc00 | (c & 0x3ff); }
        s->chars[n++] = (uint16_t)c;
    }
    s->length = n;
    return s;
}

EXPORT uint16_t *il2cpp_string_chars(Il2CppString *str) { return str ? str->chars : NULL; }
EXPORT int32_t il2cpp_string_length(Il2CppString *str) { return str ? str->length : 0; }

/* ---- the engine classes the plug-in's start reads ---------------------------------------- */
/* The store scene is the scene loaded here. */
#define STORE_SCENE_HANDLE 1
/* The engine gives a scene's path with the scene file's extension. */
static const char k_storeScenePath[] = "Assets/- Project -/Scenes/BuildedScenes/Multiplayer.unity";

typedef struct Scene { int32_t m_Handle; } Scene;
static Il2CppClass k_scene;

/* The stand-in's event system has no input to route, so its frame has nothing to do. */
static void EventSystem_Update(Il2CppObject *self, const MethodInfo *method) { (void)self; (void)method; }

static Scene SceneManager_GetActiveScene(const MethodInfo *method)
{
    (void)method;
    Scene s = { STORE_SCENE_HANDLE };
    return s;
}

static Il2CppString *Scene_GetPathInternal(int32_t sceneHandle, const MethodInfo *method)
{
    (void)method;
    return il2cpp_string_new(sceneHandle == STORE_SCENE_HANDLE ? k_storeScenePath : "");
}

static Il2CppObject *invoke_void_this(const MethodInfo *m, void *obj, void **args)
{
    (void)args;
    ((void (*)(void *, const MethodInfo *))m->methodPointer)(obj, m);
    return NULL;
}

static Il2CppObject *invoke_scene_static(const MethodInfo *m, void *obj, void **args)
{
    (void)obj; (void)args;
    Scene s = ((Scene (*)(const MethodInfo *))m->methodPointer)(m);
    return box(&k_scene, &s);
}

static Il2CppObject *invoke_object_int_static(const MethodInfo *m, void *obj, void **args)
{
    (void)obj;
    return ((Il2CppObject * (*)(int32_t, const MethodInfo *)) m->methodPointer)(*(int32_t *)args[0], m);
}

static const Il2CppType *const p_int[] = { &k_int32.byval };

static Il2CppClass k_eventsystem;
static MethodInfo m_eventsystem[] = {
    { (void *)EventSystem_Update, "Update", &k_eventsystem, &k_void.byval, NULL, 0,
      M_FAMILY | M_VIRTUAL | M_HIDEBYSIG, 0, invoke_void_this },
};
static Il2CppClass k_eventsystem = { "UnityEngine.EventSystems", "EventSystem", &k_object, { &k_eventsystem, T_CLASS },
    .instance_size = HDR, .methods = m_eventsystem, .method_count = 1 };

static Il2CppClass k_scenemanager;
static MethodInfo m_scenemanager[] = {
    { (void *)SceneManager_GetActiveScene, "GetActiveScene", &k_scenemanager, &k_scene.byval, NULL, 0,
      M_PUBLIC | M_STATIC | M_HIDEBYSIG, 0, invoke_scene_static },
};
static Il2CppClass k_scenemanager = { "UnityEngine.SceneManagement", "SceneManager", &k_object, { &k_scenemanager, T_CLASS },
    .instance_size = HDR, .methods = m_scenemanager, .method_count = 1 };

static MethodInfo m_scene[] = {
    { (void *)Scene_GetPathInternal, "GetPathInternal", &k_scene, &k_string.byval, p_int, 1,
      M_PRIVATE | M_STATIC | M_HIDEBYSIG, MI_INTERNAL_CALL, invoke_object_int_static },
};
static FieldInfo f_scene[] = {
    { "m_Handle", &k_int32.byval, &k_scene, HDR + offsetof(Scene, m_Handle), F_PRIVATE },
};
static Il2CppClass k_scene = { "UnityEngine.SceneManagement", "Scene", &k_valuetype, { &k_scene, T_VALUETYPE }, true,
    .instance_size = HDR + sizeof(Scene), .methods = m_scene, .method_count = 1, .fields = f_scene, .field_count = 1 };

/* ---- the game's localisation, which the plug-in follows from the start ------------------- */
/* The selected language is German. A LocaleIdentifier starts with its code string. */
typedef struct LocaleIdentifier { Il2CppString *m_Code; void *m_CultureInfo; } LocaleIdentifier;
static Il2CppClass k_localeid, k_locale, k_localizationsettings;

static Il2CppObject *LocalizationSettings_get_SelectedLocale(const MethodInfo *method)
{
    (void)method;
    static Il2CppObject *selected;
    pthread_mutex_lock(&g_lock);
    if (!selected) selected = il2cpp_object_new(&k_locale);
    pthread_mutex_unlock(&g_lock);
    return selected;
}

static LocaleIdentifier Locale_get_Identifier(Il2CppObject *self, const MethodInfo *method)
{
    (void)self; (void)method;
    LocaleIdentifier id = { il2cpp_string_new("de"), NULL };
    return id;
}

static Il2CppObject *invoke_object_static(const MethodInfo *m, void *obj, void **args)
{
    (void)obj; (void)args;
    return ((Il2CppObject * (*)(const MethodInfo *)) m->methodPointer)(m);
}

static Il2CppObject *invoke_localeid_this(const MethodInfo *m, void *obj, void **args)
{
    (void)args;
    LocaleIdentifier id = ((LocaleIdentifier (*)(void *, const MethodInfo *))m->methodPointer)(obj, m);
    return box(&k_localeid, &id);
}

static Il2CppClass k_localeid = { "UnityEngine.Localization", "LocaleIdentifier", &k_valuetype, { &k_localeid, T_VALUETYPE }, true,
    .instance_size = HDR + sizeof(LocaleIdentifier) };

static MethodInfo m_locale[] = {
    { (void *)Locale_get_Identifier, "get_Identifier", &k_locale, &k_localeid.byval, NULL, 0,
      M_PUBLIC | M_HIDEBYSIG, 0, invoke_localeid_this },
};
static Il2CppClass k_locale = { "UnityEngine.Localization", "Locale", &k_object, { &k_locale, T_CLASS },
    .instance_size = HDR, .methods = m_locale, .method_count = 1 };

static MethodInfo m_localizationsettings[] = {
    { (void *)LocalizationSettings_get_SelectedLocale, "get_SelectedLocale", &k_localizationsettings, &k_locale.byval, NULL, 0,
      M_PUBLIC | M_STATIC | M_HIDEBYSIG, 0, invoke_object_static },
};
static Il2CppClass k_localizationsettings = { "UnityEngine.Localization.Settings", "LocalizationSettings", &k_object,
    { &k_localizationsettings, T_CLASS }, .instance_size = HDR, .methods = m_localizationsettings, .method_count = 1 };

/* ---- domain, assemblies, images ---------------------------------------------------------- */
static Il2CppClass *const c_corlib[] = { &k_object, &k_valuetype, &k_void, &k_int32, &k_string, &k_type, &k_runtimetype, &k_array };
static Il2CppClass *const c_core[] = { &k_scenemanager, &k_scene };
static Il2CppClass *const c_ui[] = { &k_eventsystem };
static const Il2CppImage i_corlib = { "mscorlib.dll", c_corlib, sizeof c_corlib / sizeof *c_corlib };
static const Il2CppImage i_core = { "UnityEngine.CoreModule.dll", c_core, sizeof c_core / sizeof *c_core };
static const Il2CppImage i_ui = { "UnityEngine.UI.dll", c_ui, sizeof c_ui / sizeof *c_ui };
static Il2CppClass *const c_loc[] = { &k_localizationsettings, &k_locale, &k_localeid };
static const Il2CppImage i_loc = { "Unity.Localization.dll", c_loc, sizeof c_loc / sizeof *c_loc };
/* The game's own assembly is there, with none of its classes. */
static const Il2CppImage i_game = { "Assembly-CSharp.dll", NULL, 0 };
static const Il2CppAssembly a_corlib = { &i_corlib }, a_core = { &i_core }, a_ui = { &i_ui }, a_loc = { &i_loc }, a_game = { &i_game };
static const Il2CppAssembly *g_assemblies[] = { &a_corlib, &a_core, &a_ui, &a_loc, &a_game };
static Il2CppDomain g_domain = { "IL2CPP Root Domain" };

EXPORT Il2CppDomain *il2cpp_domain_get(void) { return &g_domain; }

EXPORT const Il2CppAssembly **il2cpp_domain_get_assemblies(const Il2CppDomain *domain, size_t *size)
{
    (void)domain;
    *size = sizeof g_assemblies / sizeof *g_assemblies;
    return g_assemblies;
}

EXPORT const Il2CppImage *il2cpp_assembly_get_image(const Il2CppAssembly *assembly) { return assembly ? assembly->image : NULL; }
EXPORT const char *il2cpp_image_get_name(const Il2CppImage *image) { return image ? image->name : NULL; }
EXPORT size_t il2cpp_image_get_class_count(const Il2CppImage *image) { return image ? image->class_count : 0; }

EXPORT Il2CppClass *il2cpp_image_get_class(const Il2CppImage *image, size_t index)
{
    return image && index < image->class_count ? image->classes[index] : NULL;
}

EXPORT Il2CppClass *il2cpp_class_from_name(const Il2CppImage *image, const char *ns, const char *name)
{
    if (!image || !ns || !name) return NULL;
    for (size_t i = 0; i < image->class_count; i++)
        if (!strcmp(image->classes[i]->ns, ns) && !strcmp(image->classes[i]->name, name)) return image->classes[i];
    return NULL;
}

/* ---- classes ----------------------------------------------------------------------------- */
/* iter holds the last item handed out; zero starts the walk */
EXPORT const MethodInfo *il2cpp_class_get_methods(Il2CppClass *klass, void **iter)
{
    if (!klass || !iter || !klass->method_count) return NULL;
    const MethodInfo *m = *iter ? (const MethodInfo *)*iter + 1 : klass->methods;
    if (m >= klass->methods + klass->method_count) return NULL;
    *iter = (void *)m;
    return m;
}

EXPORT FieldInfo *il2cpp_class_get_fields(Il2CppClass *klass, void **iter)
{
    if (!klass || !iter || !klass->field_count) return NULL;
    FieldInfo *f = *iter ? (FieldInfo *)*iter + 1 : klass->fields;
    if (f >= klass->fields + klass->field_count) return NULL;
    *iter = f;
    return f;
}

EXPORT Il2CppClass *il2cpp_class_get_parent(Il2CppClass *klass) { return klass ? klass->parent : NULL; }
EXPORT const char *il2cpp_class_get_name(Il2CppClass *klass) { return klass ? klass->name : NULL; }
EXPORT const char *il2cpp_class_get_namespace(Il2CppClass *klass) { return klass ? klass->ns : NULL; }
EXPORT const Il2CppType *il2cpp_class_get_type(Il2CppClass *klass) { return klass ? &klass->byval : NULL; }
EXPORT bool il2cpp_class_is_enum(const Il2CppClass *klass) { return klass && klass->is_enum; }
EXPORT Il2CppClass *il2cpp_class_from_type(const Il2CppType *type) { return type ? type->klass : NULL; }

EXPORT bool il2cpp_class_is_assignable_from(Il2CppClass *klass, Il2CppClass *oklass)
{
    if (!klass) return false;
    for (Il2CppClass *k = oklass; k; k = k->parent)
        if (k == klass) return true;
    return false;
}

EXPORT FieldInfo *il2cpp_class_get_field_from_name(Il2CppClass *klass, const char *name)
{
    if (!name) return NULL;
    for (Il2CppClass *k = klass; k; k = k->parent)
        for (uint32_t i = 0; i < k->field_count; i++)
            if (!strcmp(k->fields[i].name, name)) return &k->fields[i];
    return NULL;
}

EXPORT void *il2cpp_class_get_static_field_data(Il2CppClass *klass) { return klass ? klass->static_data : NULL; }

/* No class here has a static constructor to run. */
EXPORT void il2cpp_runtime_class_init(Il2CppClass *klass) { (void)klass; }

/* ---- types ------------------------------------------------------------------------------- */
EXPORT int il2cpp_type_get_type(const Il2CppType *type) { return type ? type->type : 0; }

/* Owned by the caller, freed with il2cpp_free, as in il2cpp. */
EXPORT char *il2cpp_type_get_name(const Il2CppType *type)
{
    if (!type || !type->klass) return NULL;
    const Il2CppClass *k = type->klass;
    size_t n = strlen(k->ns) + strlen(k->name) + 2;
    char *s = malloc(n);
    if (s) { strcpy(s, k->ns); if (*k->ns) strcat(s, "."); strcat(s, k->name); }
    return s;
}

/* The System.Type object of a type, one per class */
EXPORT Il2CppObject *il2cpp_type_get_object(const Il2CppType *type)
{
    if (!type || !type->klass) return NULL;
    pthread_mutex_lock(&g_lock);
    Il2CppReflectionType *t = type->klass->type_object;
    if (!t && (t = (Il2CppReflectionType *)il2cpp_object_new(&k_runtimetype))) {
        t->type = &type->klass->byval;
        type->klass->type_object = t;
    }
    pthread_mutex_unlock(&g_lock);
    return t ? &t->obj : NULL;
}

/* ---- methods ----------------------------------------------------------------------------- */
EXPORT const char *il2cpp_method_get_name(const MethodInfo *method) { return method ? method->name : NULL; }
EXPORT uint32_t il2cpp_method_get_param_count(const MethodInfo *method) { return method ? method->argc : 0; }

EXPORT const Il2CppType *il2cpp_method_get_param(const MethodInfo *method, uint32_t index)
{
    return method && index < method->argc ? method->params[index] : NULL;
}

EXPORT const Il2CppType *il2cpp_method_get_return_type(const MethodInfo *method) { return method ? method->ret : NULL; }

EXPORT uint32_t il2cpp_method_get_flags(const MethodInfo *method, uint32_t *iflags)
{
    if (iflags) *iflags = method ? method->iflags : 0;
    return method ? method->flags : 0;
}

/* No class here overrides another's method. */
EXPORT const MethodInfo *il2cpp_object_get_virtual_method(Il2CppObject *obj, const MethodInfo *method) { (void)obj; return method; }

/* args holds object pointers for reference types and pointers to the values for value types;
   a value-type result comes back boxed. None of these methods throws, so exc stays as it is. */
EXPORT Il2CppObject *il2cpp_runtime_invoke(const MethodInfo *method, void *obj, void **params, Il2CppObject **exc)
{
    (void)exc;
    if (!method || !method->invoke) return NULL;
    return method->invoke(method, obj, params);
}

/* ---- fields ------------------------------------------------------------------------------ */
static size_t value_size(const Il2CppType *type)
{
    const Il2CppClass *k = type->klass;
    return k->valuetype ? k->instance_size - HDR : sizeof(void *);
}

EXPORT const char *il2cpp_field_get_name(FieldInfo *field) { return field ? field->name : NULL; }
EXPORT const Il2CppType *il2cpp_field_get_type(FieldInfo *field) { return field ? field->type : NULL; }
EXPORT int il2cpp_field_get_flags(FieldInfo *field) { return field ? field->flags : 0; }
EXPORT size_t il2cpp_field_get_offset(FieldInfo *field) { return field ? (size_t)field->offset : 0; }
EXPORT Il2CppClass *il2cpp_field_get_parent(FieldInfo *field) { return field ? field->parent : NULL; }

EXPORT void il2cpp_field_get_value(Il2CppObject *obj, FieldInfo *field, void *value)
{
    if (obj && field && value) memcpy(value, (char *)obj + field->offset, value_size(field->type));
}

EXPORT void il2cpp_field_set_value(Il2CppObject *obj, FieldInfo *field, void *value)
{
    if (obj && field && value) memcpy((char *)obj + field->offset, value, value_size(field->type));
}

EXPORT void il2cpp_field_static_get_value(FieldInfo *field, void *value)
{
    if (field && value && field->parent->static_data)
        memcpy(value, (char *)field->parent->static_data + field->offset, value_size(field->type));
}

/* ---- arrays ------------------------------------------------------------------------------ */
static Il2CppClass *array_class(Il2CppClass *element)
{
    pthread_mutex_lock(&g_lock);
    Il2CppClass *a = element->array;
    if (!a && (a = calloc(1, sizeof *a))) {
        char *name = malloc(strlen(element->name) + 3);
        if (name) { strcpy(name, element->name); strcat(name, "[]"); }
        a->ns = element->ns;
        a->name = name ? name : element->name;
        a->parent = &k_array;
        a->byval.klass = a;
        a->byval.type = T_SZARRAY;
        a->instance_size = sizeof(Il2CppArray);
        a->element = element;
        element->array = a;
    }
    pthread_mutex_unlock(&g_lock);
    return a;
}

EXPORT Il2CppArray *il2cpp_array_new(Il2CppClass *elementTypeInfo, uintptr_t length)
{
    if (!elementTypeInfo) return NULL;
    Il2CppClass *ak = array_class(elementTypeInfo);
    if (!ak) return NULL;
    Il2CppArray *a = calloc(1, sizeof(Il2CppArray) + length * value_size(&elementTypeInfo->byval));
    if (!a) return NULL;
    a->obj.klass = ak;
    a->max_length = length;
    return a;
}

/* ---- GC handles -------------------------------------------------------------------------- */
/* A handle is its slot's index plus one; nothing moves, so pinned needs no work. */
typedef struct Slot { Il2CppObject *obj; bool used; } Slot;
static Slot *g_handles;
static size_t g_handleCount, g_handleCap;

EXPORT uintptr_t il2cpp_gchandle_new(Il2CppObject *obj, bool pinned)
{
    (void)pinned;
    uintptr_t h = 0;
    pthread_mutex_lock(&g_lock);
    for (size_t i = 0; i < g_handleCount && !h; i++)
        if (!g_handles[i].used) h = i + 1;
    if (!h && g_handleCount == g_handleCap) {
        size_t cap = g_handleCap ? g_handleCap * 2 : 256;
        Slot *grown = realloc(g_handles, cap * sizeof *grown);
        if (grown) { g_handles = grown; g_handleCap = cap; }
    }
    if (!h && g_handleCount < g_handleCap) h = ++g_handleCount;
    if (h) { g_handles[h - 1].obj = obj; g_handles[h - 1].used = true; }
    pthread_mutex_unlock(&g_lock);
    return h;
}

EXPORT Il2CppObject *il2cpp_gchandle_get_target(uintptr_t gchandle)
{
    Il2CppObject *o = NULL;
    pthread_mutex_lock(&g_lock);
    if (gchandle && gchandle <= g_handleCount && g_handles[gchandle - 1].used) o = g_handles[gchandle - 1].obj;
    pthread_mutex_unlock(&g_lock);
    return o;
}

EXPORT void il2cpp_gchandle_free(uintptr_t gchandle)
{
    pthread_mutex_lock(&g_lock);
    if (gchandle && gchandle <= g_handleCount) g_handles[gchandle - 1] = (Slot){ NULL, false };
    pthread_mutex_unlock(&g_lock);
}

EXPORT void il2cpp_free(void *ptr) { free(ptr); }
