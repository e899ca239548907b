/*
 * Stand-in for Windows's psapi.dll under Mono on Linux: the three functions that ProcessManager declares. A
 * process handle is Mono's Process.Handle; it is turned into a pid through Mono's embedding API, and the modules
 * are the files mapped in /proc/<pid>/maps, one handle (its base address) per file.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>

#define MAX_MODULES 4096

typedef struct
{
    void *base;
    uint32_t size;
    void *entry_point;
} module_info;

static char paths[MAX_MODULES][1024];
static uintptr_t bases[MAX_MODULES], ends[MAX_MODULES];
static int module_count;
static void *modules_of;

static void find_system(void *assembly, void *found)
{
    MonoImage *image = mono_assembly_get_image((MonoAssembly *)assembly);
    if (strcmp(mono_image_get_name(image), "System") == 0)
        *(MonoImage **)found = image;
}

/* The pid of the process whose Process.Handle is handle, or 0. */
static int pid_of(void *handle)
{
    MonoImage *system = NULL;
    mono_assembly_foreach(find_system, &system);
    if (!system)
        return 0;
    MonoClass *process = mono_class_from_name(system, "System.Diagnostics", "Process");
    MonoMethod *get_handle = mono_class_get_method_from_name(process, "get_Handle", 0);
    MonoMethod *get_id = mono_class_get_method_from_name(process, "get_Id", 0);
    MonoObject *exception = NULL;
    MonoArray *processes = (MonoArray *)mono_runtime_invoke(mono_class_get_method_from_name(process, "GetProcesses", 0), NULL, NULL, &exception);
    for (uintptr_t i = 0; !exception && i < mono_array_length(processes); i++)
    {
        MonoObject *candidate = mono_array_get(processes, MonoObject *, i), *error = NULL;
        MonoObject *candidate_handle = mono_runtime_invoke(get_handle, candidate, NULL, &error);
        if (!error && *(void **)mono_object_unbox(candidate_handle) == handle)
            return *(int *)mono_object_unbox(mono_runtime_invoke(get_id, candidate, NULL, &error));
    }
    return 0;
}

/* Reads the files mapped into the process; each keeps its lowest address and its highest end. */
static int read_modules(void *handle)
{
    char maps[64], line[1200];
    FILE *file;
    module_count = 0;
    modules_of = NULL;
    snprintf(maps, sizeof maps, "/proc/%d/maps", pid_of(handle));
    if (!(file = fopen(maps, "r")))
        return 0;
    while (fgets(line, sizeof line, file))
    {
        unsigned long start, end;
        int path_at = 0, i;
        if (sscanf(line, "%lx-%lx %*s %*s %*s %*s %n", &start, &end, &path_at) < 2 || line[path_at] != '/')
            continue;
        line[strcspn(line, "\n")] = 0;
        for (i = 0; i < module_count && strcmp(paths[i], line + path_at) != 0; i++)
            ;
        if (i == module_count)
        {
            if (module_count == MAX_MODULES)
                continue;
            snprintf(paths[i], sizeof paths[i], "%s", line + path_at);
            bases[i] = start;
            ends[i] = end;
            module_count++;
        }
        ends[i] = end > ends[i] ? end : ends[i];
    }
    fclose(file);
    modules_of = handle;
    return 1;
}

static int find_module(void *process, void *module)
{
    if (process != modules_of && !read_modules(process))
        return -1;
    for (int i = 0; i < module_count; i++)
        if (bases[i] == (uintptr_t)module)
            return i;
    return -1;
}

int EnumProcessModulesEx(void *process, void **modules, int cb, int *needed, unsigned filter)
{
    if (!read_modules(process))
        return 0;
    for (int i = 0; i < module_count && (i + 1) * (int)sizeof(void *) <= cb; i++)
        modules[i] = (void *)bases[i];
    *needed = module_count * (int)sizeof(void *);
    return 1;
}

unsigned GetModuleFileNameEx(void *process, void *module, char *name, unsigned size)
{
    int i = find_module(process, module);
    if (i < 0 || size == 0)
        return 0;
    snprintf(name, size, "%s", paths[i]);
    return (unsigned)strlen(name);
}

int GetModuleInformation(void *process, void *module, module_info *info, unsigned cb)
{
    int i = find_module(process, module);
    if (i < 0)
        return 0;
    info->base = (void *)bases[i];
    info->size = (uint32_t)(ends[i] - bases[i]);
    info->entry_point = NULL;
    return 1;
}
