/*
 * Stand-in for the agent's CalvoLorGrpc.dll, which asks the device agent over gRPC; built as
 * libCalvoLorGrpc.so, the name Mono loads for it. Its state is the plain file that
 * $SELVOTO_AGENT_STATE names (default: the temp folder's selvoto-agent); no file means the agent
 * does not answer (connected = 0). One "key=value" line each:
 *   authentication_url=...   token_url=...   client_id=...     the OIDC settings
 *   user=name,source                                          a managed user (source 2: federated)
 *   password=name,hash type,base64 hash                       written by SetUserPassword
 * CreateUserAccount adds the local account to the Windows stand-in's accounts file when there is
 * none there.
 */
#include "standin.h"
#include <fcntl.h>
#include <unistd.h>

#define CREATE_USER_SUCCESS 0
#define SOURCE_LOCAL 1
#define SOURCE_FEDERATED 2

typedef int32_t BOOL;

typedef struct {
	uint16_t *name;
	uint32_t source;
} MANAGED_USER;

static FILE *open_state(const char *mode)
{
	char path[4200];
	env_path(path, sizeof path, "SELVOTO_AGENT_STATE", "selvoto-agent");
	return fopen(path, mode);
}

/* The whole state file in a malloc'd string; NULL when there is none. */
static char *read_state(void)
{
	FILE *file = open_state("r");
	if (!file)
		return NULL;
	char *text = calloc(1, 1);
	size_t length = 0, n;
	char chunk[4096];
	while ((n = fread(chunk, 1, sizeof chunk, file)) > 0) {
		text = realloc(text, length + n + 1);
		memcpy(text + length, chunk, n);
		text[length += n] = 0;
	}
	fclose(file);
	return text;
}

static const char *next_line(const char *line)
{
	const char *end = strchr(line, '\n');
	return end ? end + 1 : NULL;
}

/* Whether the line starts with key (and, for a user's line, the name, case ignored, and a comma). */
static int line_is(const char *line, const char *key, const char *name)
{
	size_t key_length = strlen(key), name_length = name ? strlen(name) : 0;
	return !strncmp(line, key, key_length)
		&& (!name || (!strncasecmp(line + key_length, name, name_length) && line[key_length + name_length] == ','));
}

/* The value of the first line that line_is; 0 when there is none. */
static int find_line(const char *text, const char *key, const char *name, char *value, size_t size)
{
	for (const char *line = text; line && *line; line = next_line(line)) {
		if (line_is(line, key, name)) {
			snprintf(value, size, "%.*s", (int)strcspn(line + strlen(key), "\r\n"), line + strlen(key));
			return 1;
		}
	}
	return 0;
}

static uint16_t *setting(const char *text, const char *key)
{
	char value[2048] = "";
	find_line(text, key, NULL, value, sizeof value);
	return to_utf16(value);
}

BOOL GetOidcConfiguration(int32_t timeout, uint16_t **auth_url, uint16_t **client_id, uint16_t **token_url, int32_t *connected)
{
	char *text = read_state();
	*connected = text != NULL;
	*auth_url = text ? setting(text, "authentication_url=") : NULL;
	*client_id = text ? setting(text, "client_id=") : NULL;
	*token_url = text ? setting(text, "token_url=") : NULL;
	free(text);
	return *connected;
}

BOOL GetManagedUsers(int32_t timeout, MANAGED_USER **users, uint32_t *size, int32_t *connected)
{
	char *text = read_state();
	*connected = text != NULL;
	*size = 0;
	*users = NULL;
	for (const char *line = text; line && *line; line = next_line(line)) {
		char name[257];
		uint32_t source;
		if (sscanf(line, "user=%256[^,\n],%u", name, &source) != 2)
			continue;
		*users = realloc(*users, (*size + 1) * sizeof(MANAGED_USER));
		(*users)[*size].name = to_utf16(name);
		(*users)[*size].source = source;
		(*size)++;
	}
	free(text);
	return *connected;
}

/* Adds a local account after the count read by find_account, with the next free RID and a random
 * password; 0 when it could not. */
static int add_account(const char *name, int count)
{
	char prefix[200] = "S-1-5-21-1000-1000-1000";
	unsigned rid = 1000, last;
	for (int i = 0; i < count; i++) {
		char *end = strrchr(accounts[i].sid, '-');
		if (!end || sscanf(end + 1, "%u", &last) != 1)
			continue;
		snprintf(prefix, sizeof prefix, "%.*s", (int)(end - accounts[i].sid), accounts[i].sid);
		rid = last > rid ? last : rid;
	}
	unsigned char random[16];
	int source = open("/dev/urandom", O_RDONLY);
	if (count >= 512 || source < 0 || read(source, random, sizeof random) != sizeof random)
		return 0;
	close(source);
	struct account *account = &accounts[count];
	snprintf(account->name, sizeof account->name, "%s", name);
	snprintf(account->sid, sizeof account->sid, "%s-%u", prefix, rid + 1);
	snprintf(account->full_name, sizeof account->full_name, "%s", name);
	for (int i = 0; i < 16; i++)
		sprintf(account->password + 2 * i, "%02x", random[i]);
	write_accounts(accounts, count + 1);
	return 1;
}

BOOL CreateUserAccount(int32_t timeout, const uint16_t *username, const uint16_t *id_token, uint32_t *status, uint32_t *password_source)
{
	char *text = read_state(), *name = to_utf8(username), value[300];
	if (!text) {
		free(name);
		return 0;
	}
	uint32_t source = SOURCE_LOCAL;
	if (find_line(text, "user=", name, value, sizeof value))
		sscanf(strchr(value, ',') + 1, "%u", &source);
	else {
		int count;
		source = find_account(name, NULL, &count) ? SOURCE_LOCAL : SOURCE_FEDERATED;
		if (source == SOURCE_FEDERATED && !add_account(name, count)) {
			free(text);
			free(name);
			return 0;
		}
		FILE *file = open_state("a");
		fprintf(file, "%suser=%s,%u\n", *text && text[strlen(text) - 1] != '\n' ? "\n" : "", name, source);
		fclose(file);
	}
	*status = CREATE_USER_SUCCESS;
	*password_source = source;
	free(text);
	free(name);
	return 1;
}

/* Records the user's password hash, replacing one recorded before. */
BOOL SetUserPassword(int32_t timeout, const uint16_t *username, const uint16_t *id_token, const uint16_t *password_hash, uint32_t hash_type, uint32_t *status)
{
	char *text = read_state(), *name = to_utf8(username), *hash = to_utf8(password_hash);
	FILE *file = text ? open_state("w") : NULL;
	for (const char *line = text; file && line && *line; line = next_line(line)) {
		if (!line_is(line, "password=", name))
			fprintf(file, "%.*s\n", (int)strcspn(line, "\n"), line);
	}
	if (file) {
		fprintf(file, "password=%s,%u,%s\n", name, hash_type, hash);
		fclose(file);
		*status = 0;
	}
	free(text);
	free(name);
	free(hash);
	return file != NULL;
}
