/*
 * Stand-in helpers shared by windows.c (Windows' system DLLs) and agent.c (the agent's
 * CalvoLorGrpc.dll): where their plain-file state lives, and UTF-16 text as Mono marshals LPWStr.
 */
#ifndef SELVOTO_STANDIN_H
#define SELVOTO_STANDIN_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

/* A path under the folder that the environment variable names, or under the temp folder. */
static void state_path(char *out, size_t size, const char *variable, const char *fallback, const char *leaf)
{
	const char *root = getenv(variable);
	const char *temp = getenv("TMPDIR");
	char folder[4096];
	if (root && *root)
		snprintf(folder, sizeof folder, "%s", root);
	else
		snprintf(folder, sizeof folder, "%s/%s", temp && *temp ? temp : "/tmp", fallback);
	mkdir(folder, 0700);
	snprintf(out, size, "%s%s%s", folder, leaf ? "/" : "", leaf ? leaf : "");
}

/* The Windows stand-in's accounts file: one "name<TAB>SID<TAB>full name<TAB>password" line each. */
static void accounts_path(char *out, size_t size)
{
	state_path(out, size, "SELVOTO_WINDOWS_STATE", "selvoto-windows", "accounts");
}

static size_t u16len(const uint16_t *text)
{
	size_t length = 0;
	while (text && text[length])
		length++;
	return length;
}

/* UTF-16 to a malloc'd UTF-8 string; NULL stays NULL. */
static char *to_utf8(const uint16_t *text)
{
	if (!text)
		return NULL;
	size_t length = u16len(text), n = 0;
	char *out = malloc(length * 3 + 1);
	for (size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80)
			out[n++] = c;
		else if (c < 0x800) {
			out[n++] = 0xC0 | c >> 6;
			out[n++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			out[n++] = 0xE0 | c >> 12;
			out[n++] = 0x80 | (c >> 6 & 0x3F);
			out[n++] = 0x80 | (c & 0x3F);
		} else {
			out[n++] = 0xF0 | c >> 18;
			out[n++] = 0x80 | (c >> 12 & 0x3F);
			out[n++] = 0x80 | (c >> 6 & 0x3F);
			out[n++] = 0x80 | (c & 0x3F);
		}
	}
	out[n] = 0;
	return out;
}

/* UTF-8 to UTF-16 in a malloc'd buffer, which Mono frees with free() when it is an out-string. */
static uint16_t *to_utf16(const char *text)
{
	size_t length = strlen(text), n = 0;
	uint16_t *out = malloc((length + 1) * sizeof(uint16_t));
	const unsigned char *s = (const unsigned char *)text;
	for (size_t i = 0; i < length;) {
		uint32_t c = s[i++];
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
		while (more-- > 0 && i < length)
			c = c << 6 | (s[i++] & 0x3F);
		if (c >= 0x10000) {
			out[n++] = 0xD800 + ((c - 0x10000) >> 10);
			out[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
		} else
			out[n++] = c;
	}
	out[n] = 0;
	return out;
}

#endif
