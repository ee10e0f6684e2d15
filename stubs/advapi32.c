/* Stand-in for the Windows host behind advapi32.dll, for Linux only: the service control manager,
 * LSA account rights, the process token's privileges and logon. It keeps one state in memory for
 * the life of the process and answers from it as Windows does: errors through the last error
 * (errno, which Mono returns from Marshal.GetLastWin32Error) and NTSTATUS results from the Lsa
 * calls. Each machine name has its own services and rights, all held here; null, "" and "."
 * name this machine. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

typedef char16_t wchar;
typedef int BOOL;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_MARKED_FOR_DELETE 1072
#define ERROR_SERVICE_EXISTS 1073
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_LOGON_FAILURE 1326

#define SERVICE_NO_CHANGE 0xFFFFFFFFu
#define SERVICE_CONTROL_STOP 1
#define SERVICE_CONTROL_PAUSE 2
#define SERVICE_CONTROL_CONTINUE 3
#define SERVICE_STOPPED 1
#define SERVICE_STOP_PENDING 3
#define SERVICE_RUNNING 4
#define SERVICE_PAUSED 7

#define STATUS_NO_MORE_ENTRIES 0x8000001Au
#define STATUS_INVALID_HANDLE 0xC0000008u
#define STATUS_NO_MEMORY 0xC0000017u
#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034u

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static wchar *wdup(const wchar *s)
{
    size_t size = (wlen(s) + 1) * sizeof(wchar);
    return memcpy(malloc(size), s, size);
}

/* Service and privilege names match without regard to case, as Windows' do. */
static int wsame(const wchar *a, const wchar *b)
{
    for (;; a++, b++) {
        wchar x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
        if (x != y)
            return 0;
        if (!x)
            return 1;
    }
}

/* Copies s with its terminator to *at, moves *at past it and returns the copy. */
static wchar *put(wchar **at, const wchar *s)
{
    wchar *copy = memcpy(*at, s, (wlen(s) + 1) * sizeof(wchar));
    *at += wlen(s) + 1;
    return copy;
}

/* ---- Machines ---- */

/* A machine's address is the handle of its service control manager and of its LSA policy. */
struct machine {
    struct machine *next;
    wchar *name;
    struct service *services;
    struct grant *grants;
};

static struct machine *machines;

static struct machine *machine(const wchar *name)
{
    if (!name || (name[0] == '.' && !name[1]))
        name = u"";
    struct machine *m = machines;
    while (m && !wsame(m->name, name))
        m = m->next;
    if (!m) {
        m = calloc(1, sizeof *m);
        m->name = wdup(name);
        m->next = machines;
        machines = m;
    }
    return m;
}

/* The machine whose handle this is, or NULL. */
static struct machine *opened(const void *handle)
{
    struct machine *m = machines;
    while (m && m != handle)
        m = m->next;
    return m;
}

/* ---- Service control manager ---- */

typedef struct {
    uint32_t type, state, controls, exit_code, specific_exit_code, check_point, wait_hint;
} SERVICE_STATUS;

typedef struct {
    uint32_t type, start, error_control;
    wchar *path, *group;
    uint32_t tag;
    wchar *dependencies, *account, *display;
} QUERY_SERVICE_CONFIGW;

typedef struct {
    wchar *name, *display;
    SERVICE_STATUS status;
} ENUM_SERVICE_STATUSW;

/* A service handle is the service itself. A deleted service leaves the table but not memory, so
 * the handles still open on it stay valid. */
struct service {
    struct service *next;
    struct machine *owner;
    wchar *name, *display, *path, *account;
    uint32_t type, start, error_control, state;
};

static struct service *find(const struct machine *m, const wchar *name)
{
    struct service *s = m->services;
    while (s && !wsame(s->name, name))
        s = s->next;
    return s;
}

static void report(const struct service *s, SERVICE_STATUS *status)
{
    memset(status, 0, sizeof *status);
    status->type = s->type;
    status->state = s->state;
    /* SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_PAUSE_CONTINUE while running or paused */
    status->controls = s->state == SERVICE_RUNNING || s->state == SERVICE_PAUSED ? 3 : 0;
}

void *OpenSCManagerW(const wchar *name, const wchar *database, uint32_t access)
{
    return machine(name);
}

BOOL CloseServiceHandle(void *handle)
{
    return handle ? 1 : fail(ERROR_INVALID_HANDLE);
}

void *CreateServiceW(void *scm, const wchar *name, const wchar *display, uint32_t access, uint32_t type,
    uint32_t start, uint32_t error_control, const wchar *path, const wchar *group, uint32_t *tag,
    const wchar *dependencies, const wchar *account, const wchar *password)
{
    struct machine *m = opened(scm);
    if (!m)
        return fail(ERROR_INVALID_HANDLE), NULL;
    if (find(m, name))
        return fail(ERROR_SERVICE_EXISTS), NULL;
    struct service *s = calloc(1, sizeof *s);
    s->owner = m;
    s->name = wdup(name);
    s->display = wdup(display ? display : name);
    s->path = wdup(path);
    s->account = wdup(account ? account : u"LocalSystem");
    s->type = type;
    s->start = start;
    s->error_control = error_control;
    s->state = SERVICE_STOPPED;
    s->next = m->services;
    m->services = s;
    return s;
}

void *OpenServiceW(void *scm, const wchar *name, uint32_t access)
{
    struct machine *m = opened(scm);
    if (!m)
        return fail(ERROR_INVALID_HANDLE), NULL;
    struct service *s = find(m, name);
    return s ? s : (fail(ERROR_SERVICE_DOES_NOT_EXIST), NULL);
}

BOOL DeleteService(struct service *service)
{
    if (!service)
        return fail(ERROR_INVALID_HANDLE);
    struct service **link = &service->owner->services;
    while (*link && *link != service)
        link = &(*link)->next;
    if (!*link)
        return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    *link = service->next;
    return 1;
}

BOOL QueryServiceConfigW(struct service *s, QUERY_SERVICE_CONFIGW *config, uint32_t size, uint32_t *needed)
{
    if (!s)
        return fail(ERROR_INVALID_HANDLE);
    /* The strings follow the struct in the caller's buffer; one pair of nulls serves as the
     * empty load order group and the empty dependency list. */
    *needed = sizeof *config + (wlen(s->path) + wlen(s->account) + wlen(s->display) + 5) * sizeof(wchar);
    if (size < *needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    wchar *text = (wchar *)(config + 1);
    config->type = s->type;
    config->start = s->start;
    config->error_control = s->error_control;
    config->tag = 0;
    config->path = put(&text, s->path);
    config->account = put(&text, s->account);
    config->display = put(&text, s->display);
    config->group = config->dependencies = memset(text, 0, 2 * sizeof(wchar));
    return 1;
}

static void change(wchar **field, const wchar *value)
{
    if (value) {
        free(*field);
        *field = wdup(value);
    }
}

BOOL ChangeServiceConfigW(struct service *s, uint32_t type, uint32_t start, uint32_t error_control,
    const wchar *path, const wchar *group, uint32_t *tag, const wchar *dependencies, const wchar *account,
    const wchar *password, const wchar *display)
{
    if (!s)
        return fail(ERROR_INVALID_HANDLE);
    if (type != SERVICE_NO_CHANGE)
        s->type = type;
    if (start != SERVICE_NO_CHANGE)
        s->start = start;
    if (error_control != SERVICE_NO_CHANGE)
        s->error_control = error_control;
    change(&s->path, path);
    change(&s->account, account);
    change(&s->display, display);
    return 1;
}

BOOL StartServiceW(struct service *s, uint32_t argc, const wchar **argv)
{
    if (!s)
        return fail(ERROR_INVALID_HANDLE);
    if (s->state != SERVICE_STOPPED)
        return fail(ERROR_SERVICE_ALREADY_RUNNING);
    s->state = SERVICE_RUNNING;
    return 1;
}

BOOL ControlService(struct service *s, uint32_t control, SERVICE_STATUS *status)
{
    if (!s)
        return fail(ERROR_INVALID_HANDLE);
    if (s->state == SERVICE_STOPPED)
        return fail(ERROR_SERVICE_NOT_ACTIVE);
    if (control == SERVICE_CONTROL_STOP)
        s->state = SERVICE_STOP_PENDING;
    else if (control == SERVICE_CONTROL_PAUSE && s->state == SERVICE_RUNNING)
        s->state = SERVICE_PAUSED;
    else if (control == SERVICE_CONTROL_CONTINUE && s->state == SERVICE_PAUSED)
        s->state = SERVICE_RUNNING;
    else
        return fail(ERROR_INVALID_SERVICE_CONTROL);
    report(s, status);
    return 1;
}

BOOL QueryServiceStatus(struct service *s, SERVICE_STATUS *status)
{
    if (!s)
        return fail(ERROR_INVALID_HANDLE);
    report(s, status);
    /* A stop takes a moment: the service is StopPending until its status has been read once. */
    if (s->state == SERVICE_STOP_PENDING)
        s->state = SERVICE_STOPPED;
    return 1;
}

/* Whether s is of one of the types and in one of the states (1 active, 2 inactive) asked for. */
static int listed(const struct service *s, uint32_t type, uint32_t state)
{
    return (s->type & type) && (state & (s->state == SERVICE_STOPPED ? 2 : 1));
}

/* Lists the services of the given types (drivers 0x0B, Win32 services 0x30) in the given states
 * (1 active, 2 inactive, 3 all), all in one call; the strings follow the entries. */
BOOL EnumServicesStatusW(void *scm, uint32_t type, uint32_t state, ENUM_SERVICE_STATUSW *entries, uint32_t size,
    uint32_t *needed, uint32_t *returned, uint32_t *resume)
{
    struct machine *m = opened(scm);
    if (!m)
        return fail(ERROR_INVALID_HANDLE);
    size_t count = 0;
    *needed = *returned = 0;
    for (struct service *s = m->services; s; s = s->next) {
        if (listed(s, type, state)) {
            count++;
            *needed += sizeof *entries + (wlen(s->name) + wlen(s->display) + 2) * sizeof(wchar);
        }
    }
    if (size < *needed)
        return fail(ERROR_MORE_DATA);
    wchar *text = (wchar *)(entries + count);
    for (struct service *s = m->services; s; s = s->next) {
        if (listed(s, type, state)) {
            ENUM_SERVICE_STATUSW *e = &entries[(*returned)++];
            e->name = put(&text, s->name);
            e->display = put(&text, s->display);
            report(s, &e->status);
        }
    }
    *needed = 0;
    if (resume)
        *resume = 0;
    return 1;
}

/* ---- LSA account rights ---- */

typedef struct {
    uint16_t length, maximum_length; /* in bytes */
    wchar *buffer;
} LSA_UNICODE_STRING;

/* One right held by one account, the account keyed by its SID's bytes. */
struct grant {
    struct grant *next;
    uint8_t *sid;
    size_t sid_length;
    wchar *right; /* null-terminated */
    uint16_t right_length;
};

static size_t sid_length(const uint8_t *sid)
{
    return 8 + 4 * sid[1]; /* sid[1] is the count of sub-authorities */
}

/* The first link from *link on whose grant both the SID and the right match; NULL matches any. */
static struct grant **find_grant(struct grant **link, const uint8_t *sid, const LSA_UNICODE_STRING *right)
{
    for (; *link; link = &(*link)->next) {
        struct grant *g = *link;
        if ((!sid || (g->sid_length == sid_length(sid) && !memcmp(g->sid, sid, g->sid_length)))
            && (!right || (g->right_length == right->length && !memcmp(g->right, right->buffer, right->length))))
            return link;
    }
    return link;
}

uint32_t LsaOpenPolicy(LSA_UNICODE_STRING *system, void *attributes, uint32_t access, void **handle)
{
    /* The name is counted in bytes and need not end in a null. */
    size_t length = system ? system->length / sizeof(wchar) : 0;
    wchar name[length + 1];
    if (system)
        memcpy(name, system->buffer, system->length);
    name[length] = 0;
    *handle = machine(name);
    return 0;
}

uint32_t LsaClose(void *handle)
{
    return opened(handle) ? 0 : STATUS_INVALID_HANDLE;
}

uint32_t LsaFreeMemory(void *buffer)
{
    free(buffer);
    return 0;
}

uint32_t LsaAddAccountRights(void *handle, const uint8_t *sid, const LSA_UNICODE_STRING *rights, uint32_t count)
{
    struct machine *m = opened(handle);
    if (!m)
        return STATUS_INVALID_HANDLE;
    for (uint32_t i = 0; i < count; i++) {
        if (*find_grant(&m->grants, sid, &rights[i]))
            continue;
        struct grant *g = malloc(sizeof *g);
        g->sid_length = sid_length(sid);
        g->sid = memcpy(malloc(g->sid_length), sid, g->sid_length);
        g->right_length = rights[i].length;
        g->right = calloc(1, rights[i].length + sizeof(wchar));
        memcpy(g->right, rights[i].buffer, rights[i].length);
        g->next = m->grants;
        m->grants = g;
    }
    return 0;
}

uint32_t LsaRemoveAccountRights(void *handle, const uint8_t *sid, uint8_t all_rights,
    const LSA_UNICODE_STRING *rights, uint32_t count)
{
    struct machine *m = opened(handle);
    if (!m)
        return STATUS_INVALID_HANDLE;
    for (uint32_t i = 0; i < (all_rights ? 1 : count); i++) {
        struct grant **link;
        while (*(link = find_grant(&m->grants, sid, all_rights ? NULL : &rights[i]))) {
            struct grant *g = *link;
            *link = g->next;
            free(g->sid);
            free(g->right);
            free(g);
        }
    }
    return 0;
}

/* The library declares the counts as ulong, so they are written as 64 bits. */
uint32_t LsaEnumerateAccountRights(void *handle, const uint8_t *sid, LSA_UNICODE_STRING **rights, uint64_t *count)
{
    struct machine *m = opened(handle);
    if (!m)
        return STATUS_INVALID_HANDLE;
    size_t n = 0, bytes = 0;
    for (struct grant **l = find_grant(&m->grants, sid, NULL); *l; l = find_grant(&(*l)->next, sid, NULL)) {
        n++;
        bytes += (*l)->right_length + sizeof(wchar);
    }
    *rights = NULL;
    *count = 0;
    if (!n)
        return STATUS_OBJECT_NAME_NOT_FOUND;
    LSA_UNICODE_STRING *out = malloc(n * sizeof *out + bytes);
    if (!out)
        return STATUS_NO_MEMORY;
    wchar *text = (wchar *)(out + n);
    for (struct grant **l = find_grant(&m->grants, sid, NULL); *l; l = find_grant(&(*l)->next, sid, NULL)) {
        LSA_UNICODE_STRING *r = &out[(*count)++];
        r->length = (*l)->right_length;
        r->maximum_length = r->length + sizeof(wchar);
        r->buffer = put(&text, (*l)->right);
    }
    *rights = out;
    return 0;
}

uint32_t LsaEnumerateAccountsWithUserRight(void *handle, const LSA_UNICODE_STRING *right, void ***sids, uint64_t *count)
{
    struct machine *m = opened(handle);
    if (!m)
        return STATUS_INVALID_HANDLE;
    size_t n = 0, bytes = 0;
    for (struct grant **l = find_grant(&m->grants, NULL, right); *l; l = find_grant(&(*l)->next, NULL, right)) {
        n++;
        bytes += (*l)->sid_length;
    }
    *sids = NULL;
    *count = 0;
    if (!n)
        return STATUS_NO_MORE_ENTRIES;
    /* LSA_ENUMERATION_INFORMATION holds only the SID pointer; the SIDs follow the entries. */
    void **out = malloc(n * sizeof *out + bytes);
    if (!out)
        return STATUS_NO_MEMORY;
    uint8_t *data = (uint8_t *)(out + n);
    for (struct grant **l = find_grant(&m->grants, NULL, right); *l; l = find_grant(&(*l)->next, NULL, right)) {
        out[(*count)++] = memcpy(data, (*l)->sid, (*l)->sid_length);
        data += (*l)->sid_length;
    }
    *sids = out;
    return 0;
}

uint32_t LsaNtStatusToWinError(uint32_t status)
{
    switch (status) {
    case 0:
        return 0;
    case STATUS_NO_MORE_ENTRIES:
        return 259; /* ERROR_NO_MORE_ITEMS */
    case STATUS_INVALID_HANDLE:
        return ERROR_INVALID_HANDLE;
    case STATUS_NO_MEMORY:
        return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    case STATUS_OBJECT_NAME_NOT_FOUND:
        return 2; /* ERROR_FILE_NOT_FOUND */
    default:
        return 317; /* ERROR_MR_MID_NOT_FOUND */
    }
}

/* ---- The process token and logon ---- */

typedef struct {
    uint32_t low;
    int32_t high;
    uint32_t attributes;
} LUID_AND_ATTRIBUTES;

typedef struct {
    uint32_t count;
    LUID_AND_ATTRIBUTES privileges[];
} TOKEN_PRIVILEGES;

/* Windows' privileges by LUID, from 2. The token holds all of them; the logon rights are no
 * privileges and have no LUID. */
#define FIRST_LUID 2
static const wchar *const privileges[] = {
    u"SeCreateTokenPrivilege", u"SeAssignPrimaryTokenPrivilege", u"SeLockMemoryPrivilege",
    u"SeIncreaseQuotaPrivilege", u"SeMachineAccountPrivilege", u"SeTcbPrivilege", u"SeSecurityPrivilege",
    u"SeTakeOwnershipPrivilege", u"SeLoadDriverPrivilege", u"SeSystemProfilePrivilege", u"SeSystemtimePrivilege",
    u"SeProfileSingleProcessPrivilege", u"SeIncreaseBasePriorityPrivilege", u"SeCreatePagefilePrivilege",
    u"SeCreatePermanentPrivilege", u"SeBackupPrivilege", u"SeRestorePrivilege", u"SeShutdownPrivilege",
    u"SeDebugPrivilege", u"SeAuditPrivilege", u"SeSystemEnvironmentPrivilege", u"SeChangeNotifyPrivilege",
    u"SeRemoteShutdownPrivilege", u"SeUndockPrivilege", u"SeSyncAgentPrivilege", u"SeEnableDelegationPrivilege",
    u"SeManageVolumePrivilege", u"SeImpersonatePrivilege", u"SeCreateGlobalPrivilege",
    u"SeTrustedCredManAccessPrivilege", u"SeRelabelPrivilege", u"SeIncreaseWorkingSetPrivilege",
    u"SeTimeZonePrivilege", u"SeCreateSymbolicLinkPrivilege", u"SeDelegateSessionUserImpersonatePrivilege",
};
#define PRIVILEGE_COUNT (sizeof privileges / sizeof *privileges)

static int process_token;             /* its address is the token handle */
static uint64_t enabled = 1ull << 23; /* bit n for LUID n; SeChangeNotifyPrivilege starts enabled */

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    if (process != (void *)(intptr_t)-1) /* GetCurrentProcess's pseudo handle */
        return fail(ERROR_INVALID_HANDLE);
    *token = &process_token;
    return 1;
}

BOOL LookupPrivilegeValueW(const wchar *system, const wchar *name, int64_t *luid)
{
    for (size_t i = 0; i < PRIVILEGE_COUNT; i++) {
        if (wsame(name, privileges[i])) {
            *luid = FIRST_LUID + i;
            return 1;
        }
    }
    return fail(ERROR_NO_SUCH_PRIVILEGE);
}

/* Succeeds even when the token lacks a privilege, but then sets ERROR_NOT_ALL_ASSIGNED; else it
 * sets ERROR_SUCCESS. */
BOOL AdjustTokenPrivileges(void *token, BOOL disable_all, const TOKEN_PRIVILEGES *state, uint32_t length,
    void *previous, uint32_t *return_length)
{
    if (token != &process_token)
        return fail(ERROR_INVALID_HANDLE);
    int all_assigned = 1;
    if (disable_all)
        enabled = 0;
    for (uint32_t i = 0; !disable_all && i < state->count; i++) {
        const LUID_AND_ATTRIBUTES *p = &state->privileges[i];
        if (p->high || p->low < FIRST_LUID || p->low >= FIRST_LUID + PRIVILEGE_COUNT)
            all_assigned = 0;
        else if (p->attributes & 2) /* SE_PRIVILEGE_ENABLED */
            enabled |= 1ull << p->low;
        else
            enabled &= ~(1ull << p->low);
    }
    errno = all_assigned ? 0 : ERROR_NOT_ALL_ASSIGNED;
    return 1;
}

/* A new-credentials logon uses the credentials only for outbound network access, so the caller
 * keeps its local identity: the token is this process's user id, which Mono's WindowsIdentity
 * takes. The stand-in has no account database for the other logon types. */
BOOL LogonUserW(const wchar *user, const wchar *domain, const wchar *password, uint32_t type, uint32_t provider,
    void **token)
{
    if (type != 9) /* LOGON32_LOGON_NEW_CREDENTIALS */
        return fail(ERROR_LOGON_FAILURE);
    *token = (void *)(intptr_t)getuid();
    return 1;
}

BOOL DuplicateToken(void *token, int level, void **duplicate)
{
    *duplicate = token;
    return 1;
}
