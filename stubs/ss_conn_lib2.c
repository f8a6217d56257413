/* Stand-in for the vendor's native connectivity library ss_conn_lib2.dll and the tablets behind it.
 * Built by Stubs.csproj with gcc into ss_conn_lib2.dll.so, the name .NET loads for
 * "ss_conn_lib2.dll" on Linux. It keeps the library's state (started, stacks, opened devices,
 * connections, registered callbacks) with real handles; whoever plays the tablet plugs one in and
 * unplugs it through the Sim* calls, which Tablets.cs wraps. Layouts match ConnectivityTypes.cs. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum { NO_ERROR, FAILURE, NOT_READY, LIB_NOT_STARTED, LIB_ALREADY_STARTED };
enum { PARAM_TYPE_CONNECTION = 1, PARAM_TYPE_NOTIFICATION = 2 };
enum { NOTI_CATEGORY_DEVICE = 1, NOTI_TYPE_DEVICEREMOVE = 2 };
#define MAX 16
#define MAX_CONNECTIONS (MAX * 4)

typedef struct { uint8_t Type, Revision; uint16_t Size; } HEADER;
typedef struct { HEADER Header; int Operation, IpFamily, Protocol, Port, DynamicPort, ClientPort; } CONNECTION_PARAM;
typedef void (*NOTIFICATION_CALLBACK)(int category, int type, void *param);
typedef struct { HEADER Header; uint8_t bRegister; int Category; NOTIFICATION_CALLBACK NotiCallback; } NOTIFICATION_PARAM;
typedef struct { int Id; char Suid[64], DevicePath[256], iSerialNumber[64], ModelName[64]; } DEVICE_INFO;

static int started, attachedCount, nextId;
static DEVICE_INFO attached[MAX];
static struct { int used; NOTIFICATION_CALLBACK callbacks[MAX]; } stacks[MAX];
static struct { int used, stack; char suid[64]; } devices[MAX];
static struct { int used, device, port; } connections[MAX_CONNECTIONS];

/* Index of the used slot whose address is the handle, or -1. */
#define FIND(table, handle) find((handle), (table), sizeof(table[0]), sizeof(table) / sizeof(table[0]))
static int find(void *handle, void *table, size_t size, size_t count)
{
    for (size_t i = 0; i < count; i++)
        if ((char *)table + i * size == handle && *(int *)handle) return (int)i;
    return -1;
}
#define FREE_SLOT(table, i) for (i = 0; i < (int)(sizeof(table) / sizeof(table[0])) && table[i].used; i++)

static int find_attached(const char *suid)
{
    for (int i = 0; i < attachedCount; i++)
        if (strcmp(attached[i].Suid, suid) == 0) return i;
    return -1;
}

static void close_device(int d)
{
    for (size_t c = 0; c < sizeof(connections) / sizeof(connections[0]); c++)
        if (connections[c].used && connections[c].device == d) connections[c].used = 0;
    devices[d].used = 0;
}

int ConnlibStartup(void)
{
    if (started) return LIB_ALREADY_STARTED;
    started = 1;
    return NO_ERROR;
}

int ConnlibCleanup(void)
{
    if (!started) return LIB_NOT_STARTED;
    memset(stacks, 0, sizeof(stacks));
    memset(devices, 0, sizeof(devices));
    memset(connections, 0, sizeof(connections));
    started = 0;
    return NO_ERROR;
}

int ConnlibGetDeviceList(DEVICE_INFO **list, int *count)
{
    *list = NULL;
    *count = 0;
    if (!started) return LIB_NOT_STARTED;
    if (!(*list = calloc(attachedCount + 1, sizeof(DEVICE_INFO)))) return FAILURE;
    memcpy(*list, attached, attachedCount * sizeof(DEVICE_INFO));
    *count = attachedCount;
    return NO_ERROR;
}

int ConnlibGetDeviceListFree(DEVICE_INFO *list)
{
    if (!started) return LIB_NOT_STARTED;
    free(list);
    return NO_ERROR;
}

int ConnlibStackOpen(void **stack)
{
    int s;
    *stack = NULL;
    if (!started) return LIB_NOT_STARTED;
    FREE_SLOT(stacks, s);
    if (s == MAX) return FAILURE;
    stacks[s].used = 1;
    *stack = &stacks[s];
    return NO_ERROR;
}

int ConnlibStackClose(void *stack)
{
    int s = FIND(stacks, stack);
    if (!started) return LIB_NOT_STARTED;
    if (s < 0) return FAILURE;
    for (int d = 0; d < MAX; d++)
        if (devices[d].used && devices[d].stack == s) close_device(d);
    memset(&stacks[s], 0, sizeof(stacks[s]));
    return NO_ERROR;
}

int ConnlibStackRegisterNotification(void *stack, NOTIFICATION_PARAM *param)
{
    int s = FIND(stacks, stack), i;
    if (!started) return LIB_NOT_STARTED;
    if (s < 0 || param->Header.Type != PARAM_TYPE_NOTIFICATION || param->Header.Size != sizeof(*param)
        || param->Category != NOTI_CATEGORY_DEVICE || !param->NotiCallback) return FAILURE;
    for (i = 0; i < MAX && stacks[s].callbacks[i] != (param->bRegister ? NULL : param->NotiCallback); i++);
    if (i == MAX) return FAILURE;
    stacks[s].callbacks[i] = param->bRegister ? param->NotiCallback : NULL;
    return NO_ERROR;
}

int ConnlibDeviceOpen(void *stack, const char *suid, void **device)
{
    int s = FIND(stacks, stack), d;
    *device = NULL;
    if (!started) return LIB_NOT_STARTED;
    if (s < 0 || !suid || find_attached(suid) < 0) return FAILURE;
    FREE_SLOT(devices, d);
    if (d == MAX) return FAILURE;
    devices[d].used = 1;
    devices[d].stack = s;
    strncpy(devices[d].suid, suid, sizeof(devices[d].suid) - 1);
    *device = &devices[d];
    return NO_ERROR;
}

int ConnlibDeviceClose(void *device)
{
    int d = FIND(devices, device);
    if (!started) return LIB_NOT_STARTED;
    if (d < 0) return FAILURE;
    close_device(d);
    return NO_ERROR;
}

int ConnlibConnectionOpen(void *device, CONNECTION_PARAM *param, void **connection)
{
    int d = FIND(devices, device), c;
    *connection = NULL;
    if (!started) return LIB_NOT_STARTED;
    if (d < 0 || find_attached(devices[d].suid) < 0 || param->Header.Type != PARAM_TYPE_CONNECTION
        || param->Header.Size != sizeof(*param)) return FAILURE;
    FREE_SLOT(connections, c);
    if (c == MAX_CONNECTIONS) return FAILURE;
    connections[c].used = 1;
    connections[c].device = d;
    connections[c].port = param->Port;
    *connection = &connections[c];
    return NO_ERROR;
}

int ConnlibConnectionClose(void *connection)
{
    int c = FIND(connections, connection);
    if (!started) return LIB_NOT_STARTED;
    if (c < 0) return FAILURE;
    connections[c].used = 0;
    return NO_ERROR;
}

/* The tablet's side: plug one in, unplug it, and read what the library has open. */
int SimPlugIn(const char *suid, const char *devicePath, const char *serial, const char *model)
{
    if (attachedCount == MAX || find_attached(suid) >= 0) return FAILURE;
    DEVICE_INFO *info = memset(&attached[attachedCount++], 0, sizeof(DEVICE_INFO));
    info->Id = ++nextId;
    strncpy(info->Suid, suid, sizeof(info->Suid) - 1);
    strncpy(info->DevicePath, devicePath, sizeof(info->DevicePath) - 1);
    strncpy(info->iSerialNumber, serial, sizeof(info->iSerialNumber) - 1);
    strncpy(info->ModelName, model, sizeof(info->ModelName) - 1);
    return NO_ERROR;
}

int SimUnplug(const char *suid)
{
    int a = find_attached(suid);
    if (a < 0) return FAILURE;
    DEVICE_INFO removed = attached[a];
    memmove(&attached[a], &attached[a + 1], (--attachedCount - a) * sizeof(DEVICE_INFO));
    for (int s = 0; s < MAX; s++)
        for (int i = 0; i < MAX; i++)
            if (stacks[s].used && stacks[s].callbacks[i])
                stacks[s].callbacks[i](NOTI_CATEGORY_DEVICE, NOTI_TYPE_DEVICEREMOVE, &removed);
    return NO_ERROR;
}

int SimOpened(int *ports, int max, int *deviceCount, int *stackCount)
{
    int count = 0;
    *deviceCount = *stackCount = 0;
    for (int s = 0; s < MAX; s++) *stackCount += stacks[s].used;
    for (int d = 0; d < MAX; d++) *deviceCount += devices[d].used;
    for (int c = 0; c < MAX_CONNECTIONS; c++)
        if (connections[c].used && count < max) ports[count++] = connections[c].port;
    return count;
}
