/*
 * Stand-in for the native DataVault service (DDVDataCollector.Service.dll), the host program that
 * calls the collector back with requests. Not the real service: it sends Startup, waits for the
 * collector's DTPClientSdkAvailable message, then takes one request a line from standard input
 *   <RequestType name or number> [RequestId] [ChassisType] [ServiceTag]   or   sleep <ms>
 * and prints "<type> <id> -> <result>" for each. Records go to the file DDV_DATABASE (default
 * datavault.db): for each, the int32 msg, the uint32 size and the record bytes.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef struct
{
    int RequestType;
    int RequestId;
    int ChassisType;
    char InitAlertServiceTag[32];
} DDVRequestStruct;

typedef int (*DDVRequestHandler)(DDVRequestStruct *request);

static const char *RequestTypeNames[] = {
    "Startup", "Shutdown", "StartPerformance", "StopPerformance", "InitialiseAlert",
    "UpdateDataForNextAlert", "Collect", "Analyze", "RunRule", "Transmit"};
enum { Startup = 0, Shutdown = 1, RequestTypeCount = 10 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t available_changed = PTHREAD_COND_INITIALIZER;
static int client_sdk_available;

static void print_line(const char *what, const char *text)
{
    pthread_mutex_lock(&lock);
    printf("%s %s\n", what, text);
    fflush(stdout);
    pthread_mutex_unlock(&lock);
}

static int call(DDVRequestHandler handler, int type, int id, int chassis, const char *tag)
{
    DDVRequestStruct request = {type, id, chassis, {0}};
    strncpy(request.InitAlertServiceTag, tag, sizeof request.InitAlertServiceTag - 1);
    int result = handler(&request);
    char name[16];
    snprintf(name, sizeof name, "%d", type);
    const char *shown = type >= 0 && type < RequestTypeCount ? RequestTypeNames[type] : name;
    pthread_mutex_lock(&lock);
    printf("%s %d -> %d\n", shown, id, result);
    fflush(stdout);
    pthread_mutex_unlock(&lock);
    return result;
}

static int parse_type(const char *word)
{
    for (int i = 0; i < RequestTypeCount; i++)
        if (strcasecmp(word, RequestTypeNames[i]) == 0)
            return i;
    char *end;
    long number = strtol(word, &end, 10);
    return *end == '\0' ? (int)number : -1;
}

int DDVDataCollectorWinMain(void *hInstance, void *hPrevInstance, const char *cmdLine, int nShowCmd,
                            DDVRequestHandler handler)
{
    (void)hInstance; (void)hPrevInstance; (void)cmdLine; (void)nShowCmd;
    call(handler, Startup, 0, 0, "");

    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += 60;
    pthread_mutex_lock(&lock);
    while (!client_sdk_available)
        if (pthread_cond_timedwait(&available_changed, &lock, &deadline) == ETIMEDOUT)
            break;
    pthread_mutex_unlock(&lock);

    char line[256];
    while (fgets(line, sizeof line, stdin))
    {
        char word[64] = "", tag[64] = "";
        int id = 0, chassis = 0;
        if (sscanf(line, "%63s %d %d %63s", word, &id, &chassis, tag) < 1)
            continue;
        if (strcasecmp(word, "sleep") == 0)
        {
            usleep((useconds_t)id * 1000);
            continue;
        }
        int type = parse_type(word);
        if (type == -1)
        {
            print_line("unknown request", word);
            continue;
        }
        if (type == Shutdown)
            break;
        call(handler, type, id, chassis, tag);
    }
    call(handler, Shutdown, 0, 0, "");
    return 0;
}

void PostDDVDataCollectorMessage(const char *msg)
{
    print_line("message", msg);
    if (strcmp(msg, "DTPClientSdkAvailable") == 0)
    {
        pthread_mutex_lock(&lock);
        client_sdk_available = 1;
        pthread_cond_broadcast(&available_changed);
        pthread_mutex_unlock(&lock);
    }
}

void StoreAnalysisResult(int requestId, const char *data, int dataSize)
{
    pthread_mutex_lock(&lock);
    printf("analysis %d %.*s\n", requestId, dataSize, data);
    fflush(stdout);
    pthread_mutex_unlock(&lock);
}

void WriteDataProfileToDataBase(int msg, const unsigned char *data)
{
    uint32_t size;
    memcpy(&size, data, sizeof size);
    const char *path = getenv("DDV_DATABASE");
    pthread_mutex_lock(&lock);
    FILE *database = fopen(path && *path ? path : "datavault.db", "ab");
    if (database)
    {
        fwrite(&msg, sizeof msg, 1, database);
        fwrite(&size, sizeof size, 1, database);
        fwrite(data, 1, size, database);
        fclose(database);
    }
    /* The record's text: printable bytes as they are, each run of other bytes as one space. */
    printf("record %d %u ", msg, size);
    int gap = 1;
    for (uint32_t i = sizeof size; i < size; i++)
    {
        if (data[i] >= 32 && data[i] < 127)
            putchar(data[i]), gap = 0;
        else if (!gap)
            putchar(' '), gap = 1;
    }
    putchar('\n');
    fflush(stdout);
    pthread_mutex_unlock(&lock);
}
