/*
 * Stand-in helpers shared by windows.c (Windows' system DLLs) and agent.c (the agent's
 * CalvoLorGrpc.dll): where their plain-file state lives, the local accounts file, and UTF-16 text
 * as Mono marshals LPWStr.
 */
#ifndef SELVOTO_STANDIN_H
#define SELVOTO_STANDIN_H

#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

/* The path that the environment variable names, or the fallback name in the temp folder. */
static void env_path(char *out, size_t size, const char *variable, const char *fallback)
{
	const char *path = getenv(variable), *temp = getenv("TMPDIR");
	if (path && *path)
		snprintf(out, size, "%s", path);
	else
		snprintf(out, size, "%s/%s", temp && *temp ? temp : "/tmp", fallback);
}

/* A path in the folder that the environment variable names (see env_path), made when missing. */
static void state_path(char *out, size_t size, const char *variable, const char *fallback, const char *leaf)
{
	char folder[4096];
	env_path(folder, sizeof folder, variable, fallback);
	mkdir(folder, 0700);
	snprintf(out, size, "%s/%s", folder, leaf);
}

/* The Windows stand-in's accounts file: one "name<TAB>SID<TAB>full name<TAB>password" line each. */
static void accounts_path(char *out, size_t size)
{
	state_path(out, size, "SELVOTO_WINDOWS_STATE", "selvoto-windows", "accounts");
}

struct account {
	char name[257], sid[200], full_name[257], password[257];
};

/* Reads up to max accounts; the count read. */
static int read_accounts(struct account *accounts, int max)
{
	char path[4200], line[1200];
	accounts_path(path, sizeof path);
	FILE *file = fopen(path, "r");
	int count = 0;
	while (file && count < max && fgets(line, sizeof line, file)) {
		line[strcspn(line, "\r\n")] = 0;
		struct account *a = &accounts[count];
		memset(a, 0, sizeof *a);
		char *field[4] = { a->name, a->sid, a->full_name, a->password };
		size_t size[4] = { sizeof a->name, sizeof a->sid, sizeof a->full_name, sizeof a->password };
		char *rest = line;
		for (int f = 0; f < 4 && rest; f++) {
			char *tab = strchr(rest, '\t');
			if (tab)
				*tab = 0;
			snprintf(field[f], size[f], "%s", rest);
			rest = tab ? tab + 1 : NULL;
		}
		if (*a->name)
			count++;
	}
	if (file)
		fclose(file);
	return count;
}

static void write_accounts(const struct account *accounts, int count)
{
	char path[4200];
	accounts_path(path, sizeof path);
	FILE *file = fopen(path, "w");
	for (int i = 0; file && i < count; i++)
		fprintf(file, "%s\t%s\t%s\t%s\n", accounts[i].name, accounts[i].sid, accounts[i].full_name, accounts[i].password);
	if (file)
		fclose(file);
}

static struct account accounts[512];

/* The account whose name (case ignored) or SID matches; NULL when none. */
static struct account *find_account(const char *name, const char *sid, int *count)
{
	*count = read_accounts(accounts, 512);
	for (int i = 0; i < *count; i++) {
		if ((name && !strcasecmp(accounts[i].name, name)) || (sid && !strcasecmp(accounts[i].sid, sid)))
			return &accounts[i];
	}
	return NULL;
}

static size_t u16len(const uint16_t *text)
{
	size_t length = 0;
	while (text && text[length])
		length++;
	return length;
}

/* length bytes of text in another encoding, in a malloc'd buffer that ends with zero bytes. */
static void *convert(const char *to, const char *from, const void *text, size_t length)
{
	size_t left = length * 2;
	char *out = calloc(left + 4, 1), *in = (char *)text, *next = out;
	iconv_t converter = iconv_open(to, from);
	iconv(converter, &in, &length, &next, &left);
	iconv_close(converter);
	return out;
}

/* UTF-16 to a malloc'd UTF-8 string; NULL stays NULL. */
static char *to_utf8(const uint16_t *text)
{
	return text ? convert("UTF-8", "UTF-16LE", text, u16len(text) * sizeof(uint16_t)) : NULL;
}

/* UTF-8 to UTF-16 in a malloc'd buffer, which Mono frees with free() when it is an out-string. */
static uint16_t *to_utf16(const char *text)
{
	return convert("UTF-16LE", "UTF-8", text, strlen(text));
}

#endif
