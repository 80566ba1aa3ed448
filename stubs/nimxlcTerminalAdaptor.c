/*
 * Stand-in for the native terminal adaptor library (nimxlcTerminalAdaptor.dll), which is not
 * available here. It exports the functions NIMXLCMethods binds to and reads the system's
 * terminals from the text file named by the environment variable TERMINALS_FILE, one device a
 * line:
 *
 *     <device> <on-board clock 0|1> <terminal>:<public|advanced|other> ...
 *
 * The system change number is a hash of the file's contents. A missing variable or file sets a
 * negative status code.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TERMINALS_FILE_NOT_FOUND_ERROR (-50103)
#define OUT_OF_MEMORY_ERROR (-50352)

typedef struct NIError_Status NIError_Status;
typedef bool (*NIerr_ReallocJson)(NIError_Status* status, uint32_t size);

/* Mirrors NIError_Status on the managed side, field for field. */
struct NIError_Status
{
    int32_t code;
    uint32_t capacity;
    NIerr_ReallocJson reallocJson;
    char* json;
};

typedef struct
{
    char* name;
    char* visibility;
} Terminal;

typedef struct
{
    Terminal* terminals;
    size_t count;
} TerminalContainer;

typedef struct
{
    char* name;
    bool supportsOnBoardClock;
    TerminalContainer terminals;
} Device;

typedef struct
{
    Device* devices;
    size_t count;
} DeviceContainer;

typedef struct
{
    DeviceContainer cache;
} Session;

/* A fatal code is kept only if no fatal code is there yet, as NIErrStatus does. */
static void set_error(NIError_Status* status, int32_t code)
{
    if (status != NULL && status->code >= 0)
    {
        status->code = code;
    }
}

/* Reads the whole terminals file; returns NULL and sets the status when it can't. */
static char* read_terminals_file(NIError_Status* status, size_t* length)
{
    const char* path = getenv("TERMINALS_FILE");
    FILE* file = path != NULL ? fopen(path, "rb") : NULL;
    if (file == NULL)
    {
        set_error(status, TERMINALS_FILE_NOT_FOUND_ERROR);
        return NULL;
    }

    size_t capacity = 4096;
    size_t used = 0;
    char* contents = malloc(capacity);
    size_t read;
    while (contents != NULL && (read = fread(contents + used, 1, capacity - used - 1, file)) > 0)
    {
        used += read;
        if (capacity - used - 1 == 0)
        {
            capacity *= 2;
            char* grown = realloc(contents, capacity);
            if (grown == NULL)
            {
                free(contents);
            }
            contents = grown;
        }
    }
    fclose(file);

    if (contents == NULL)
    {
        set_error(status, OUT_OF_MEMORY_ERROR);
        return NULL;
    }
    contents[used] = '\0';
    *length = used;
    return contents;
}

/* FNV-1a over the file's bytes; false, with the status set, when the file can't be read. */
static bool current_change_number(NIError_Status* status, uint32_t* systemChangeNumber)
{
    size_t length = 0;
    char* contents = read_terminals_file(status, &length);
    if (contents == NULL)
    {
        return false;
    }
    uint32_t hash = 2166136261u;
    for (size_t index = 0; index < length; index++)
    {
        hash ^= (unsigned char)contents[index];
        hash *= 16777619u;
    }
    free(contents);
    *systemChangeNumber = hash;
    return true;
}

static char* copy_string(const char* text)
{
    char* copy = malloc(strlen(text) + 1);
    if (copy != NULL)
    {
        strcpy(copy, text);
    }
    return copy;
}

static void free_terminals(TerminalContainer* container)
{
    for (size_t index = 0; index < container->count; index++)
    {
        free(container->terminals[index].name);
        free(container->terminals[index].visibility);
    }
    free(container->terminals);
    container->terminals = NULL;
    container->count = 0;
}

static void free_devices(DeviceContainer* container)
{
    for (size_t index = 0; index < container->count; index++)
    {
        free(container->devices[index].name);
        free_terminals(&container->devices[index].terminals);
    }
    free(container->devices);
    container->devices = NULL;
    container->count = 0;
}

static bool copy_terminals(const TerminalContainer* source, TerminalContainer* target)
{
    target->count = 0;
    target->terminals = calloc(source->count + 1, sizeof(Terminal));
    if (target->terminals == NULL)
    {
        return false;
    }
    for (; target->count < source->count; target->count++)
    {
        Terminal* terminal = &target->terminals[target->count];
        terminal->name = copy_string(source->terminals[target->count].name);
        terminal->visibility = copy_string(source->terminals[target->count].visibility);
        if (terminal->name == NULL || terminal->visibility == NULL)
        {
            target->count++;
            return false;
        }
    }
    return true;
}

static bool copy_devices(const DeviceContainer* source, DeviceContainer* target)
{
    target->count = 0;
    target->devices = calloc(source->count + 1, sizeof(Device));
    if (target->devices == NULL)
    {
        return false;
    }
    for (; target->count < source->count; target->count++)
    {
        Device* device = &target->devices[target->count];
        device->supportsOnBoardClock = source->devices[target->count].supportsOnBoardClock;
        device->name = copy_string(source->devices[target->count].name);
        if (device->name == NULL || !copy_terminals(&source->devices[target->count].terminals, &device->terminals))
        {
            target->count++;
            return false;
        }
    }
    return true;
}

/* Parses one line "<device> <clock> <terminal>:<visibility> ..." into the device. */
static bool parse_device(char* line, Device* device)
{
    char* save = NULL;
    char* name = strtok_r(line, " \t\r", &save);
    if (name == NULL)
    {
        return false;
    }
    char* clock = strtok_r(NULL, " \t\r", &save);
    device->name = copy_string(name);
    device->supportsOnBoardClock = clock != NULL && strcmp(clock, "1") == 0;
    device->terminals.count = 0;
    device->terminals.terminals = NULL;

    for (char* token = strtok_r(NULL, " \t\r", &save); token != NULL; token = strtok_r(NULL, " \t\r", &save))
    {
        char* separator = strchr(token, ':');
        Terminal* grown = realloc(device->terminals.terminals, (device->terminals.count + 1) * sizeof(Terminal));
        if (grown == NULL)
        {
            break;
        }
        device->terminals.terminals = grown;
        if (separator != NULL)
        {
            *separator = '\0';
        }
        grown[device->terminals.count].name = copy_string(token);
        grown[device->terminals.count].visibility = copy_string(separator != NULL ? separator + 1 : "other");
        device->terminals.count++;
    }
    return true;
}

void* nimxlc_ta_nimxlc_createSession(const char* hostname, NIError_Status* status)
{
    (void)hostname;
    Session* session = calloc(1, sizeof(Session));
    if (session == NULL)
    {
        set_error(status, OUT_OF_MEMORY_ERROR);
    }
    return session;
}

void nimxlc_ta_nimxlc_destroySession(void* session)
{
    if (session != NULL)
    {
        free_devices(&((Session*)session)->cache);
        free(session);
    }
}

void nimxlc_ta_nimxlc_refreshTerminalCache(void* session, NIError_Status* status)
{
    size_t length = 0;
    char* contents = read_terminals_file(status, &length);
    if (contents == NULL)
    {
        return;
    }

    DeviceContainer devices = { NULL, 0 };
    char* save = NULL;
    for (char* line = strtok_r(contents, "\n", &save); line != NULL; line = strtok_r(NULL, "\n", &save))
    {
        Device* grown = realloc(devices.devices, (devices.count + 1) * sizeof(Device));
        if (grown == NULL)
        {
            set_error(status, OUT_OF_MEMORY_ERROR);
            break;
        }
        devices.devices = grown;
        if (parse_device(line, &grown[devices.count]))
        {
            devices.count++;
        }
    }
    free(contents);

    Session* target = session;
    free_devices(&target->cache);
    target->cache = devices;
}

bool nimxlc_ta_nimxlc_hasTerminalInformationChanged(void* session, uint32_t systemChangeNumber, NIError_Status* status)
{
    (void)session;
    uint32_t current = 0;
    return current_change_number(status, &current) && current != systemChangeNumber;
}

uint32_t nimxlc_ta_nimxlc_getSystemChangeNumber(void* session, NIError_Status* status)
{
    (void)session;
    uint32_t current = 0;
    current_change_number(status, &current);
    return current;
}

/* The container is a copy of the cache, so a later refresh does not change it. */
void* nimxlc_ta_nimxlc_getDeviceContainer(void* session, NIError_Status* status)
{
    DeviceContainer* container = malloc(sizeof(DeviceContainer));
    if (container == NULL || !copy_devices(&((Session*)session)->cache, container))
    {
        if (container != NULL)
        {
            free_devices(container);
            free(container);
        }
        set_error(status, OUT_OF_MEMORY_ERROR);
        return NULL;
    }
    return container;
}

void* nimxlc_ta_nimxlc_DeviceContainer_begin(void* container)
{
    return ((DeviceContainer*)container)->devices;
}

void nimxlc_ta_nimxlc_DeviceIterator_next(Device** iterator)
{
    (*iterator)++;
}

bool nimxlc_ta_nimxlc_DeviceIterator_isEnd(void* container, Device* iterator)
{
    DeviceContainer* devices = container;
    return iterator == devices->devices + devices->count;
}

void* nimxlc_ta_nimxlc_DeviceIterator_getTerminalContainer(void* container, Device* iterator, NIError_Status* status)
{
    (void)container;
    TerminalContainer* terminals = malloc(sizeof(TerminalContainer));
    if (terminals == NULL || !copy_terminals(&iterator->terminals, terminals))
    {
        if (terminals != NULL)
        {
            free_terminals(terminals);
            free(terminals);
        }
        set_error(status, OUT_OF_MEMORY_ERROR);
        return NULL;
    }
    return terminals;
}

const char* nimxlc_ta_nimxlc_DeviceIterator_getDeviceName(void* container, Device* iterator, NIError_Status* status)
{
    (void)container;
    (void)status;
    return iterator->name;
}

bool nimxlc_ta_nimxlc_DeviceIterator_supportsOnBoardClock(void* container, Device* iterator, NIError_Status* status)
{
    (void)container;
    (void)status;
    return iterator->supportsOnBoardClock;
}

void nimxlc_ta_nimxlc_DeviceContainer_destroy(void* container)
{
    free_devices(container);
    free(container);
}

void* nimxlc_ta_nimxlc_TerminalContainer_begin(void* container)
{
    return ((TerminalContainer*)container)->terminals;
}

void nimxlc_ta_nimxlc_TerminalIterator_next(Terminal** iterator)
{
    (*iterator)++;
}

bool nimxlc_ta_nimxlc_TerminalIterator_isEnd(void* container, Terminal* iterator)
{
    TerminalContainer* terminals = container;
    return iterator == terminals->terminals + terminals->count;
}

void nimxlc_ta_nimxlc_TerminalContainer_destroy(void* container)
{
    free_terminals(container);
    free(container);
}

const char* nimxlc_ta_nimxlc_TerminalIterator_getTerminalName(void* container, Terminal* iterator, NIError_Status* status)
{
    (void)container;
    (void)status;
    return iterator->name;
}

const char* nimxlc_ta_nimxlc_TerminalIterator_getVisibility(void* container, Terminal* iterator, NIError_Status* status)
{
    (void)container;
    (void)status;
    return iterator->visibility;
}
