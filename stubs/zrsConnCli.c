/* Stand-in for the maker's native zrsConnCli.dll and the zenon Runtime behind it, built as zrsConnCli.dll
   for ConnectorClient's NativeFunctions. The runtime's servers, projects, users, variables and alarms come
   from runtime.txt beside this library; all sessions of the process share this one runtime. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <inttypes.h>
#include <libgen.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/sha.h>

#define S_OK 0x0
#define E_FAIL 0x80004005
#define OLE_E_NOTRUNNING 0x80040005
#define DB_E_NOSOURCEOBJECT 0x80040E91
#define SEC_E_LOGON_DENIED 0x8009030C
#define MAX_ITEMS 64

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { int32_t low, high; } FILETIME;
typedef void (*OnSessionAbort)(GUID *sessionId);
typedef void (*OnBulkChange)(const char *name, uint64_t status, FILETIME timestamp, uint8_t dataType,
                             double dataDouble, const char *dataString);
typedef void (*OnLogMessage)(const char *message, int16_t level);

typedef struct { char name[64], password[64]; uint32_t level[4]; } User;
typedef struct { char name[64]; int text; double number; char string[256]; uint64_t status; FILETIME time; } Variable;
typedef struct { int64_t ms; char variable[64], text[256]; } Alarm;
typedef struct { int64_t ms; char user[64], text[320]; } Event;
typedef struct { int used, user; GUID id; OnSessionAbort onEnd; OnBulkChange onChange; char advised[MAX_ITEMS]; } Session;

static char servers[MAX_ITEMS][64], projects[MAX_ITEMS][64];
static User users[MAX_ITEMS];
static Variable variables[MAX_ITEMS];
static Alarm alarms[MAX_ITEMS];
static Session sessions[MAX_ITEMS];
static Event *events;
static int serverCount, projectCount, userCount, variableCount, alarmCount, eventCount;
static OnLogMessage logMessage;

static void logText(int16_t level, const char *format, ...)
{
    char message[512];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    if (logMessage) {
        logMessage(message, level);
    }
}

/* Now as a FILETIME count: 100 ns steps since 1601-01-01 UTC. */
static int64_t fileTimeNow(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return (int64_t)now.tv_sec * 10000000 + now.tv_nsec / 100 + 116444736000000000LL;
}

/* Keeps an event of the runtime, stamped now in ms since 1970. */
static void record(const char *user, const char *format, ...)
{
    va_list args;
    events = realloc(events, (eventCount + 1) * sizeof *events);
    Event *event = &events[eventCount++];
    event->ms = fileTimeNow() / 10000 - 11644473600000LL;
    snprintf(event->user, sizeof event->user, "%s", user);
    va_start(args, format);
    vsnprintf(event->text, sizeof event->text, format, args);
    va_end(args);
}

static Variable *findVariable(const char *name)
{
    for (int i = 0; i < variableCount; i++) {
        if (strcmp(variables[i].name, name) == 0) {
            return &variables[i];
        }
    }
    return NULL;
}

static void report(Session *session, Variable *variable)
{
    session->onChange(variable->name, variable->status, variable->time, variable->text ? 2 : 1, variable->number,
                      variable->string);
}

static void xmlText(FILE *out, const char *tag, const char *text)
{
    fprintf(out, "<%s>", tag);
    for (; *text; text++) {
        if (*text == '&') {
            fputs("&amp;", out);
        } else if (*text == '<') {
            fputs("&lt;", out);
        } else if (*text == '>') {
            fputs("&gt;", out);
        } else {
            fputc(*text, out);
        }
    }
    fprintf(out, "</%s>", tag);
}

static int find(char names[][64], int count, const char *name)
{
    for (int i = 0; i < count; i++) {
        if (strcmp(names[i], name) == 0) {
            return i;
        }
    }
    return -1;
}

static Session *findSession(GUID id)
{
    for (int i = 0; i < MAX_ITEMS; i++) {
        if (sessions[i].used && memcmp(&sessions[i].id, &id, sizeof id) == 0) {
            return &sessions[i];
        }
    }
    return NULL;
}

/* UTF-8 to NUL-terminated UTF-16 from malloc; count gets the number of code units. */
static uint16_t *utf16(const char *text, size_t *count)
{
    uint16_t *out = malloc((strlen(text) + 1) * sizeof(uint16_t));
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0x7F >> more;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--) {
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = 0xD800 | (c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = c;
    }
    out[n] = 0;
    if (count) {
        *count = n;
    }
    return out;
}

/* The password as PasswordCrypt.EncryptPasswort makes it, in lowercase hex. */
static void encrypt(const char *password, uint64_t serverSalt, uint64_t clientSalt, char *hex)
{
    char salts[33];
    unsigned char digest[SHA_DIGEST_LENGTH], key[SHA_DIGEST_LENGTH], iv[16], cipher[2 * 64 + 16];
    size_t count;
    int length, last;
    snprintf(salts, sizeof salts, "%016" PRIx64 "%016" PRIx64, serverSalt, clientSalt);
    uint16_t *text = utf16(salts, &count);
    SHA1((unsigned char *)text, count * 2, key);
    free(text);
    for (int i = 1; i < 102; i++) {
        SHA1(key, sizeof key, digest);
        memcpy(key, digest, sizeof key);
    }
    memset(iv, 7, sizeof iv);
    text = utf16(password, &count);
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    EVP_EncryptInit_ex(context, EVP_aes_128_cbc(), NULL, key, iv);
    EVP_EncryptUpdate(context, cipher, &length, (unsigned char *)text, (int)count * 2);
    EVP_EncryptFinal_ex(context, cipher + length, &last);
    EVP_CIPHER_CTX_free(context);
    free(text);
    for (int i = 0; i < length + last; i++) {
        sprintf(hex + 2 * i, "%02x", cipher[i]);
    }
}

/* The index of the user whose encrypted password matches, else -1. */
static int logon(const char *userName, const char *password, uint64_t serverSalt, uint64_t clientSalt)
{
    char expected[2 * (2 * 64 + 16) + 1];
    for (int i = 0; i < userCount; i++) {
        if (strcmp(users[i].name, userName) == 0) {
            encrypt(users[i].password, serverSalt, clientSalt, expected);
            return strcmp(expected, password) == 0 ? i : -1;
        }
    }
    return -1;
}

/* Checks connector, server and project as the runtime does; the failure's code and reason, else S_OK. */
static uint32_t reach(const char *server, const char *project, const char *connector, char *reason)
{
    if (strcmp(connector, "") != 0 && strcmp(connector, "zenonV6") != 0) {
        snprintf(reason, 1024, "unknown connector '%s'", connector);
        return E_FAIL;
    }
    if (find(servers, serverCount, server) < 0) {
        snprintf(reason, 1024, "no zenon Runtime on server '%s'", server);
        return OLE_E_NOTRUNNING;
    }
    if (find(projects, projectCount, project) < 0) {
        snprintf(reason, 1024, "project '%s' is not loaded", project);
        return DB_E_NOSOURCEOBJECT;
    }
    return S_OK;
}

/* Closes the XML stream and hands it on as UTF-16 from malloc. */
static uint32_t finish(FILE *out, char **xml, uint16_t **result)
{
    fclose(out);
    *result = utf16(*xml, NULL);
    free(*xml);
    return S_OK;
}

/* Newest first */
static int newer(const void *a, const void *b)
{
    int64_t difference = ((const Alarm *)b)->ms - ((const Alarm *)a)->ms;
    return difference > 0 ? 1 : difference < 0 ? -1 : 0;
}

__attribute__((constructor)) static void load(void)
{
    Dl_info info;
    char path[4096], line[512], kind[16];
    int rest;
    dladdr((void *)load, &info);
    snprintf(path, sizeof path, "%s", info.dli_fname);
    snprintf(line, sizeof line, "%s/runtime.txt", dirname(path));
    FILE *file = fopen(line, "r");
    if (!file) {
        return;
    }
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%15s %n", kind, &rest) < 1) {
            continue;
        }
        char *value = line + rest;
        if (strcmp(kind, "server") == 0 && serverCount < MAX_ITEMS) {
            sscanf(value, "%63s", servers[serverCount++]);
        } else if (strcmp(kind, "project") == 0 && projectCount < MAX_ITEMS) {
            sscanf(value, "%63s", projects[projectCount++]);
        } else if (strcmp(kind, "user") == 0 && userCount < MAX_ITEMS) {
            User *user = &users[userCount++];
            sscanf(value, "%63s %63s %" SCNx32 " %" SCNx32 " %" SCNx32 " %" SCNx32, user->name, user->password,
                   &user->level[0], &user->level[1], &user->level[2], &user->level[3]);
        } else if (strcmp(kind, "variable") == 0 && variableCount < MAX_ITEMS) {
            Variable *variable = &variables[variableCount++];
            char type[16];
            sscanf(value, "%63s %15s %n", variable->name, type, &rest);
            variable->text = strcmp(type, "text") == 0;
            snprintf(variable->string, sizeof variable->string, "%s", variable->text ? value + rest : "");
            variable->number = variable->text ? 0 : atof(value + rest);
            int64_t now = fileTimeNow();
            variable->time = (FILETIME){(int32_t)now, (int32_t)(now >> 32)};
        } else if (strcmp(kind, "alarm") == 0 && alarmCount < MAX_ITEMS) {
            Alarm *alarm = &alarms[alarmCount++];
            sscanf(value, "%" SCNd64 " %63s %n", &alarm->ms, alarm->variable, &rest);
            snprintf(alarm->text, sizeof alarm->text, "%s", value + rest);
        }
    }
    fclose(file);
    qsort(alarms, alarmCount, sizeof *alarms, newer);
}

uint32_t StartSession(const char *server, const char *project, const char *connector, const char *userName,
                      const char *password, uint64_t serverSalt, uint64_t clientSalt, GUID *sessionId,
                      uint32_t *level1, uint32_t *level2, uint32_t *level3, uint32_t *level4)
{
    char reason[1024];
    uint32_t result = reach(server, project, connector, reason);
    int user = result == S_OK ? logon(userName, password, serverSalt, clientSalt) : -1;
    Session *session = sessions;
    while (session < sessions + MAX_ITEMS && session->used) {
        session++;
    }
    if (result == S_OK && user < 0) {
        snprintf(reason, sizeof reason, "logon of user '%s' denied", userName);
        result = SEC_E_LOGON_DENIED;
    }
    if (result == S_OK && session == sessions + MAX_ITEMS) {
        snprintf(reason, sizeof reason, "no more sessions");
        result = E_FAIL;
    }
    if (result != S_OK) {
        logText(1, "StartSession refused: %s", reason);
        return result;
    }
    memset(session, 0, sizeof *session);
    RAND_bytes((unsigned char *)&session->id, sizeof session->id);
    session->used = 1;
    session->user = user;
    *sessionId = session->id;
    *level1 = users[user].level[0];
    *level2 = users[user].level[1];
    *level3 = users[user].level[2];
    *level4 = users[user].level[3];
    logText(0, "Session of user '%s' started on project '%s'", userName, project);
    record(userName, "Session started");
    return S_OK;
}

int EndSession(GUID sessionId)
{
    Session *session = findSession(sessionId);
    if (!session) {
        return 0;
    }
    session->used = 0;
    logText(0, "Session of user '%s' ended", users[session->user].name);
    record(users[session->user].name, "Session ended");
    return 1;
}

void CleanSessionManagement(void)
{
    for (int i = 0; i < MAX_ITEMS; i++) {
        if (sessions[i].used) {
            if (sessions[i].onEnd) {
                sessions[i].onEnd(&sessions[i].id);
            }
            EndSession(sessions[i].id);
        }
    }
}

int RegisterSessionEndEvent(GUID sessionId, OnSessionAbort callback)
{
    Session *session = findSession(sessionId);
    if (session) {
        session->onEnd = callback;
    }
    return session != NULL;
}

void SetLogMessageFunction(OnLogMessage callback)
{
    logMessage = callback;
}

uint32_t SessionSetValue(GUID sessionId, const char *userName, const char *password, uint64_t serverSalt,
                         uint64_t clientSalt, const char *variable, double value, const char *text, uint64_t status,
                         FILETIME timestamp, char *errorInfo)
{
    Variable *target = findVariable(variable);
    int64_t now = fileTimeNow(), time = ((int64_t)timestamp.high << 32) | (uint32_t)timestamp.low;
    const char *reason = NULL;
    uint32_t result = E_FAIL;
    text = text ? text : "";
    if (!findSession(sessionId)) {
        reason = "unknown session";
    } else if (logon(userName, password, serverSalt, clientSalt) < 0) {
        reason = "logon of user denied";
        result = SEC_E_LOGON_DENIED;
    } else if (!target) {
        reason = "unknown variable '%s'";
    } else if (target->text && !*text) {
        reason = "empty value for text variable '%s'";
    } else if (time > now) {
        reason = "timestamp for variable '%s' is in the future";
    }
    if (reason) {
        snprintf(errorInfo, 1024, reason, variable);
        return result;
    }
    time = time ? time : now;
    if (target->text) {
        snprintf(target->string, sizeof target->string, "%s", text);
        record(userName, "%s = %s", variable, text);
    } else {
        target->number = value;
        record(userName, "%s = %g", variable, value);
    }
    target->status = status;
    target->time = (FILETIME){(int32_t)time, (int32_t)(time >> 32)};
    for (int i = 0; i < MAX_ITEMS; i++) {
        if (sessions[i].used && sessions[i].onChange && sessions[i].advised[target - variables]) {
            report(&sessions[i], target);
        }
    }
    return S_OK;
}

int BulkAdviseVariablesForSession(GUID sessionId, const char **names, int count)
{
    Session *session = findSession(sessionId);
    for (int i = 0; i < count; i++) {
        if (!findVariable(names[i])) {
            return 0;
        }
    }
    for (int i = 0; session && i < count; i++) {
        session->advised[findVariable(names[i]) - variables] = 1;
    }
    return session != NULL;
}

int RegisterBulkChangeEvent(GUID sessionId, OnBulkChange callback)
{
    Session *session = findSession(sessionId);
    if (!session) {
        return 0;
    }
    session->onChange = callback;
    for (int i = 0; callback && i < variableCount; i++) {
        if (session->advised[i]) {
            report(session, &variables[i]);
        }
    }
    return 1;
}

int BulkUnadviseAllVariablesForSession(GUID sessionId)
{
    Session *session = findSession(sessionId);
    if (session) {
        memset(session->advised, 0, sizeof session->advised);
    }
    return session != NULL;
}

/* The filter is a comma-separated list of variable names; an empty one keeps all. */
uint32_t QueryAlarmAsXml(const char *server, const char *project, const char *connector, const char *filter,
                         uint16_t **result, char *errorInfo)
{
    char *xml, *names = strdup(filter), *save;
    size_t size;
    uint32_t code = reach(server, project, connector, errorInfo);
    *result = NULL;
    if (code != S_OK) {
        free(names);
        return code;
    }
    FILE *out = open_memstream(&xml, &size);
    fputs("<Alarms>", out);
    for (int i = 0; i < alarmCount; i++) {
        int kept = !*filter;
        strcpy(names, filter);
        for (char *name = strtok_r(names, ", ", &save); name; name = strtok_r(NULL, ", ", &save)) {
            kept |= strcmp(name, alarms[i].variable) == 0;
        }
        if (kept) {
            fprintf(out, "<Alarm><ms_timestamp>%" PRId64 "</ms_timestamp>", alarms[i].ms);
            xmlText(out, "variable", alarms[i].variable);
            xmlText(out, "text", alarms[i].text);
            fputs("</Alarm>", out);
        }
    }
    fputs("</Alarms>", out);
    free(names);
    return finish(out, &xml, result);
}

/* The filter is <Event><ms_timestamp>N</ms_timestamp></Event>: only events after N; an empty one keeps all. */
uint32_t QueryEventAsXml(const char *server, const char *project, const char *connector, const char *filter,
                         uint16_t **result, char *errorInfo)
{
    char *xml, *from = strstr(filter, "<ms_timestamp>");
    size_t size;
    int64_t after = from ? strtoll(from + strlen("<ms_timestamp>"), NULL, 10) : INT64_MIN;
    uint32_t code = reach(server, project, connector, errorInfo);
    *result = NULL;
    if (code != S_OK) {
        return code;
    }
    FILE *out = open_memstream(&xml, &size);
    fputs("<Events>", out);
    for (int i = eventCount - 1; i >= 0; i--) {
        if (events[i].ms > after) {
            fprintf(out, "<Event><ms_timestamp>%" PRId64 "</ms_timestamp>", events[i].ms);
            xmlText(out, "user", events[i].user);
            xmlText(out, "text", events[i].text);
            fputs("</Event>", out);
        }
    }
    fputs("</Events>", out);
    return finish(out, &xml, result);
}
