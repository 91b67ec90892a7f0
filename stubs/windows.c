/*
 * Stand-in for the Windows system DLLs that SelvoTo.dll calls (kernel32, user32, credui, secur32,
 * advapi32, netapi32, wininet), built as libSelvoToWindows.so; SelvoTo.dll.config points the DLL
 * names here under Mono. It holds only the functions the project imports and keeps its state in
 * plain files under $SELVOTO_WINDOWS_STATE (default: the temp folder's selvoto-windows):
 *   accounts              local accounts, one "name<TAB>SID<TAB>full name<TAB>password" line each
 *   mailslots/<name>/     one folder per mailslot, one file per message, read oldest first
 */
#include "standin.h"
#include <dirent.h>
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_LEVEL 124
#define ERROR_SEM_TIMEOUT 121
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NONE_MAPPED 1332
#define ERROR_RESOURCE_NAME_NOT_FOUND 1814
#define NERR_UserNotFound 2221
#define STATUS_INVALID_HANDLE 0xC0000008
#define STATUS_NO_SUCH_PACKAGE 0xC00000FE
#define MAILSLOT_NO_MESSAGE (-1)
#define INTERNET_CONNECTION_LAN 0x02
#define SID_TYPE_USER 1
#define KERB_INTERACTIVE_LOGON 2

typedef int32_t BOOL;
typedef intptr_t HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)-1)

/* Handles: mailslot servers and clients, logon tokens and LSA connections. */
enum kind { FREE, MAILSLOT_SERVER, MAILSLOT_CLIENT, TOKEN, LSA };
static struct {
	enum kind kind;
	char path[4096];
} handles[256];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE open_handle(enum kind kind, const char *path)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < 256; i++) {
		if (handles[i].kind == FREE) {
			handles[i].kind = kind;
			snprintf(handles[i].path, sizeof handles[i].path, "%s", path);
			pthread_mutex_unlock(&lock);
			return 0x100 + i * 4;
		}
	}
	pthread_mutex_unlock(&lock);
	return 0;
}

static int handle_index(HANDLE handle, enum kind kind)
{
	long i = (handle - 0x100) / 4;
	if (handle < 0x100 || (handle - 0x100) % 4 || i >= 256 || handles[i].kind != kind)
		return -1;
	return i;
}

static BOOL fail(int error)
{
	errno = error;
	return 0;
}

/* ---- accounts ---- */

/* "S-1-5-21-..." to its binary form; the size, or 0 when it isn't a SID. */
static uint32_t sid_to_binary(const char *text, uint8_t *binary)
{
	unsigned long long authority;
	int used;
	if (sscanf(text, "S-%hhu-%llu%n", &binary[0], &authority, &used) != 2)
		return 0;
	for (int i = 0; i < 6; i++)
		binary[2 + i] = authority >> (8 * (5 - i));
	uint8_t count = 0;
	for (const char *p = text + used; *p == '-' && count < 15; count++) {
		uint32_t sub = strtoul(p + 1, (char **)&p, 10);
		memcpy(&binary[8 + 4 * count], &sub, 4);
	}
	binary[1] = count;
	return 8 + 4 * count;
}

static void binary_to_sid(const uint8_t *binary, char *text, size_t size)
{
	unsigned long long authority = 0;
	for (int i = 0; i < 6; i++)
		authority = authority << 8 | binary[2 + i];
	int n = snprintf(text, size, "S-%u-%llu", binary[0], authority);
	for (int i = 0; i < binary[1] && i < 15; i++) {
		uint32_t sub;
		memcpy(&sub, &binary[8 + 4 * i], 4);
		n += snprintf(text + n, size - n, "-%u", sub);
	}
}

/* Copies text into a caller's buffer of *length characters, as the Lookup calls do. */
static int copy_out(const char *text, uint16_t *buffer, uint32_t *length)
{
	uint16_t *wide = to_utf16(text);
	uint32_t needed = u16len(wide);
	int fits = buffer && *length > needed;
	if (fits)
		memcpy(buffer, wide, (needed + 1) * sizeof(uint16_t));
	*length = fits ? needed : needed + 1;
	free(wide);
	return fits;
}

static void computer_name(char *name, size_t size)
{
	gethostname(name, size);
	for (char *c = name; *c; c++)
		*c = *c >= 'a' && *c <= 'z' ? *c - 32 : *c;
}

BOOL LookupAccountNameW(const uint16_t *system, const uint16_t *name, uint8_t *sid, uint32_t *sid_size,
	uint16_t *domain, uint32_t *domain_length, int32_t *use)
{
	char *account_name = to_utf8(name), host[256];
	int count;
	pthread_mutex_lock(&lock);
	struct account *account = find_account(account_name, NULL, &count);
	uint8_t binary[68];
	uint32_t size = account ? sid_to_binary(account->sid, binary) : 0;
	pthread_mutex_unlock(&lock);
	free(account_name);
	if (!size)
		return fail(ERROR_NONE_MAPPED);
	computer_name(host, sizeof host);
	int fits = copy_out(host, domain, domain_length) && sid && *sid_size >= size;
	if (fits)
		memcpy(sid, binary, size);
	*sid_size = size;
	*use = SID_TYPE_USER;
	return fits ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

BOOL LookupAccountSidW(const uint16_t *system, const uint8_t *sid, uint16_t *name, uint32_t *name_length,
	uint16_t *domain, uint32_t *domain_length, int32_t *use)
{
	char text[200], account_name[257], host[256];
	int count;
	binary_to_sid(sid, text, sizeof text);
	pthread_mutex_lock(&lock);
	struct account *account = find_account(NULL, text, &count);
	if (account)
		snprintf(account_name, sizeof account_name, "%s", account->name);
	pthread_mutex_unlock(&lock);
	if (!account)
		return fail(ERROR_NONE_MAPPED);
	computer_name(host, sizeof host);
	int fits = copy_out(account_name, name, name_length) & copy_out(host, domain, domain_length);
	*use = SID_TYPE_USER;
	return fits ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

BOOL LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int32_t type, int32_t provider, HANDLE *token)
{
	char *account_name = to_utf8(user), *typed = to_utf8(password);
	int count;
	pthread_mutex_lock(&lock);
	struct account *account = find_account(account_name, NULL, &count);
	int good = account && typed && !strcmp(account->password, typed);
	pthread_mutex_unlock(&lock);
	free(account_name);
	free(typed);
	*token = good ? open_handle(TOKEN, "") : 0;
	return good ? 1 : fail(ERROR_LOGON_FAILURE);
}

/* Level 1003 only: the account's new password. */
int32_t NetUserSetInfo(const uint16_t *server, const uint16_t *user, int32_t level, const uint16_t **info, int32_t *parm_err)
{
	if (level != 1003)
		return ERROR_INVALID_LEVEL;
	char *account_name = to_utf8(user), *password = to_utf8(info[0]);
	int count;
	pthread_mutex_lock(&lock);
	struct account *account = find_account(account_name, NULL, &count);
	if (account) {
		snprintf(account->password, sizeof account->password, "%s", password ? password : "");
		write_accounts(accounts, count);
	}
	pthread_mutex_unlock(&lock);
	free(account_name);
	free(password);
	return account ? 0 : NERR_UserNotFound;
}

/* ---- credential packing ---- */

/*
 * Packs as Windows' KERB_INTERACTIVE_LOGON does: the message type, then three UNICODE_STRINGs
 * (length and maximum length in bytes, the buffer as an offset from the start of the packed
 * credential) for the domain, the user name and the password, then their characters.
 */
BOOL CredPackAuthenticationBufferW(int32_t flags, const uint16_t *user, const uint16_t *password, uint8_t *packed, int32_t *packed_size)
{
	const uint16_t *text[3] = { NULL, user, password };
	uint32_t header = 8 + 3 * 16, needed = header;
	for (int i = 0; i < 3; i++)
		needed += u16len(text[i]) * sizeof(uint16_t);
	if (!packed || *packed_size < (int32_t)needed) {
		*packed_size = needed;
		return fail(ERROR_INSUFFICIENT_BUFFER);
	}
	memset(packed, 0, header);
	uint32_t type = KERB_INTERACTIVE_LOGON;
	memcpy(packed, &type, 4);
	uint64_t offset = header;
	for (int i = 0; i < 3; i++) {
		uint16_t bytes = u16len(text[i]) * sizeof(uint16_t);
		uint8_t *field = packed + 8 + i * 16;
		memcpy(field, &bytes, 2);
		memcpy(field + 2, &bytes, 2);
		memcpy(field + 8, &offset, 8);
		memcpy(packed + offset, text[i] ? text[i] : (const uint16_t *)"", bytes);
		offset += bytes;
	}
	*packed_size = needed;
	return 1;
}

/* ---- LSA ---- */

struct lsa_string {
	uint16_t length, maximum_length;
	const char *buffer;
};

uint32_t LsaConnectUntrusted(HANDLE *lsa)
{
	*lsa = open_handle(LSA, "");
	return 0;
}

uint32_t LsaLookupAuthenticationPackage(HANDLE lsa, const struct lsa_string *name, uint32_t *package)
{
	if (handle_index(lsa, LSA) < 0)
		return STATUS_INVALID_HANDLE;
	/* Negotiate, the only package that the provider looks up, is number 0. */
	if (name->length != strlen("Negotiate") || strncasecmp("Negotiate", name->buffer, name->length))
		return STATUS_NO_SUCH_PACKAGE;
	*package = 0;
	return 0;
}

uint32_t LsaDeregisterLogonProcess(HANDLE lsa)
{
	int i = handle_index(lsa, LSA);
	if (i < 0)
		return STATUS_INVALID_HANDLE;
	handles[i].kind = FREE;
	return 0;
}

/* ---- cursors ---- */

static HANDLE current_cursor;

/* The system cursors (IDC_ARROW 32512 to IDC_HELP 32651) have fixed handles. */
HANDLE LoadCursorW(HANDLE instance, intptr_t name)
{
	if (instance || name < 32512 || name > 32651) {
		errno = ERROR_RESOURCE_NAME_NOT_FOUND;
		return 0;
	}
	return 0x10000 + name;
}

HANDLE SetCursor(HANDLE cursor)
{
	HANDLE previous = current_cursor;
	current_cursor = cursor;
	return previous;
}

/* ---- wininet ---- */

/* Connected when a network interface other than loopback is up. */
BOOL InternetGetConnectedState(int32_t *flags, int32_t reserved)
{
	struct ifaddrs *list, *item;
	int up = 0;
	if (getifaddrs(&list) == 0) {
		for (item = list; item; item = item->ifa_next)
			up |= item->ifa_addr && (item->ifa_flags & IFF_UP) && (item->ifa_flags & IFF_RUNNING) && !(item->ifa_flags & IFF_LOOPBACK);
		freeifaddrs(list);
	}
	*flags = up ? INTERNET_CONNECTION_LAN : 0;
	return up;
}

/* ---- mailslots ---- */

/* The folder for "\\.\mailslot\name" (names ignore case); 0 when it isn't a mailslot name. */
static int mailslot_folder(const uint16_t *wide, char *folder, size_t size)
{
	char *name = to_utf8(wide);
	const char *prefix = "\\\\.\\mailslot\\";
	int ok = name && !strncasecmp(name, prefix, strlen(prefix)) && name[strlen(prefix)];
	if (ok) {
		char *leaf = name + strlen(prefix);
		for (char *c = leaf; *c; c++)
			*c = *c == '\\' || *c == '/' ? '_' : *c >= 'A' && *c <= 'Z' ? *c + 32 : *c;
		char mailslots[4200];
		state_path(mailslots, sizeof mailslots, "SELVOTO_WINDOWS_STATE", "selvoto-windows", "mailslots");
		mkdir(mailslots, 0700);
		snprintf(folder, size, "%s/%s", mailslots, leaf);
	}
	free(name);
	return ok;
}

static int is_message(const struct dirent *entry)
{
	size_t length = strlen(entry->d_name);
	return length > 4 && !strcmp(entry->d_name + length - 4, ".msg");
}

HANDLE CreateMailslotW(const uint16_t *name, uint32_t max_message_size, int32_t read_timeout, void *security)
{
	char folder[4400];
	if (!mailslot_folder(name, folder, sizeof folder)) {
		errno = ERROR_PATH_NOT_FOUND;
		return INVALID_HANDLE_VALUE;
	}
	if (mkdir(folder, 0700) != 0) {
		errno = ERROR_ALREADY_EXISTS;
		return INVALID_HANDLE_VALUE;
	}
	return open_handle(MAILSLOT_SERVER, folder);
}

/* Opens an existing mailslot for writing; nothing else is opened through it here. */
HANDLE CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, int32_t flags, HANDLE template)
{
	char folder[4400];
	struct stat info;
	if (!mailslot_folder(name, folder, sizeof folder) || stat(folder, &info) != 0) {
		errno = ERROR_FILE_NOT_FOUND;
		return INVALID_HANDLE_VALUE;
	}
	return open_handle(MAILSLOT_CLIENT, folder);
}

BOOL WriteFile(HANDLE handle, const uint8_t *buffer, int32_t size, int32_t *written, void *overlapped)
{
	static unsigned counter;
	int i = handle_index(handle, MAILSLOT_CLIENT);
	if (i < 0)
		return fail(handle_index(handle, MAILSLOT_SERVER) < 0 ? ERROR_INVALID_HANDLE : ERROR_ACCESS_DENIED);
	struct timespec now;
	clock_gettime(CLOCK_REALTIME, &now);
	char temporary[4600], message[4610];
	snprintf(temporary, sizeof temporary, "%s/%020lld%09ld-%d-%u", handles[i].path, (long long)now.tv_sec, now.tv_nsec, getpid(), counter++);
	snprintf(message, sizeof message, "%s.msg", temporary);
	FILE *file = fopen(temporary, "wb");
	if (!file)
		return fail(ERROR_FILE_NOT_FOUND);
	*written = fwrite(buffer, 1, size, file);
	fclose(file);
	rename(temporary, message);
	return 1;
}

/* The oldest message's path and size; 0 when the mailslot is empty. */
static int oldest_message(const char *folder, char *path, size_t size, int32_t *count)
{
	struct dirent **entries;
	int n = scandir(folder, &entries, is_message, alphasort);
	struct stat info;
	*count = n < 0 ? 0 : n;
	if (n > 0)
		snprintf(path, size, "%s/%s", folder, entries[0]->d_name);
	for (int i = 0; i < n; i++)
		free(entries[i]);
	if (n >= 0)
		free(entries);
	return n > 0 && stat(path, &info) == 0 ? (int)info.st_size : 0;
}

BOOL GetMailslotInfo(HANDLE handle, uint32_t *max_message_size, int32_t *next_size, int32_t *count, int32_t *read_timeout)
{
	int i = handle_index(handle, MAILSLOT_SERVER);
	char path[4700];
	if (i < 0)
		return fail(ERROR_INVALID_HANDLE);
	int size = oldest_message(handles[i].path, path, sizeof path, count);
	*next_size = *count ? size : MAILSLOT_NO_MESSAGE;
	if (max_message_size)
		*max_message_size = 0;
	return 1;
}

/* Takes the oldest message; with none waiting it fails at once, as a read timeout of 0 does. */
BOOL ReadFile(HANDLE handle, uint8_t *buffer, int32_t size, int32_t *read, void *overlapped)
{
	int i = handle_index(handle, MAILSLOT_SERVER);
	char path[4700];
	int32_t count;
	*read = 0;
	if (i < 0)
		return fail(handle_index(handle, MAILSLOT_CLIENT) < 0 ? ERROR_INVALID_HANDLE : ERROR_ACCESS_DENIED);
	int length = oldest_message(handles[i].path, path, sizeof path, &count);
	if (!count)
		return fail(ERROR_SEM_TIMEOUT);
	if (length > size)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	FILE *file = fopen(path, "rb");
	if (!file)
		return fail(ERROR_FILE_NOT_FOUND);
	*read = fread(buffer, 1, length, file);
	fclose(file);
	unlink(path);
	return 1;
}

/* Closing a mailslot's server handle deletes the mailslot and its unread messages. */
BOOL CloseHandle(HANDLE handle)
{
	for (enum kind kind = MAILSLOT_SERVER; kind <= TOKEN; kind++) {
		int i = handle_index(handle, kind);
		if (i < 0)
			continue;
		if (kind == MAILSLOT_SERVER) {
			struct dirent **entries;
			char path[4400 + 300];
			int n = scandir(handles[i].path, &entries, is_message, alphasort);
			for (int m = 0; m < n; m++) {
				snprintf(path, sizeof path, "%s/%s", handles[i].path, entries[m]->d_name);
				unlink(path);
				free(entries[m]);
			}
			if (n >= 0)
				free(entries);
			rmdir(handles[i].path);
		}
		handles[i].kind = FREE;
		return 1;
	}
	return fail(ERROR_INVALID_HANDLE);
}
