/*
 * Stand-in for two Win32 calls of kernel32, GetPrivateProfileString and WritePrivateProfileString,
 * which IniFile calls and Linux lacks. The test build compiles it as libkernel32.so beside the
 * tests, where DllImport("kernel32") finds it. An INI file is text of "[section]" lines and
 * "key=value" lines; names match ignoring case, and blanks around names and values are dropped.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Where a key stands in a file's text. */
struct place
{
	const char *section_end;	/* end of the section's last line; NULL when there is no such section */
	const char *line, *line_end;	/* the key's line; NULL when the section has no such key */
	const char *value, *value_end;
};

/* The whole file as one string, or NULL when it cannot be read. */
static char *load(const char *path)
{
	FILE *f = fopen(path, "rb");

	if (f == NULL)
	{
		return NULL;
	}
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	rewind(f);
	char *text = malloc(size + 1);
	text[fread(text, 1, size, f)] = 0;
	fclose(f);
	return text;
}

static const char *skip_blanks(const char *s, const char *end)
{
	while (s < end && isspace((unsigned char) *s))
	{
		s++;
	}
	return s;
}

static const char *drop_blanks(const char *s, const char *end)
{
	while (end > s && isspace((unsigned char) end[-1]))
	{
		end--;
	}
	return end;
}

static int same_name(const char *s, const char *end, const char *name)
{
	size_t size = strlen(name);

	return (size_t) (end - s) == size && strncasecmp(s, name, size) == 0;
}

static void find(const char *text, const char *section, const char *key, struct place *p)
{
	int inside = 0;

	memset(p, 0, sizeof *p);
	while (*text)
	{
		const char *end = strchrnul(text, '\n');
		const char *s = skip_blanks(text, end), *e = drop_blanks(s, end);

		if (s < e && *s == '[')
		{
			const char *close = memchr(s, ']', e - s);

			inside = close != NULL && same_name(skip_blanks(s + 1, close), drop_blanks(s + 1, close), section);
		}
		else if (inside)
		{
			const char *eq = memchr(s, '=', e - s);

			if (eq != NULL && same_name(s, drop_blanks(s, eq), key))
			{
				p->line = text;
				p->line_end = end;
				p->value = skip_blanks(eq + 1, e);
				p->value_end = e;
				return;
			}
		}
		if (inside)
		{
			p->section_end = end;
		}
		text = *end ? end + 1 : end;
	}
}

/* Copies the value, or def when the file, section or key is missing, cut to size - 1 bytes. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
	char *text = load(path);
	const char *value = def ? def : "";
	const char *end = value + strlen(value);
	struct place p;

	if (text != NULL)
	{
		find(text, section, key, &p);
		if (p.line != NULL)
		{
			value = p.value;
			end = p.value_end;
		}
	}
	int length = end - value < size - 1 ? end - value : size - 1;
	memcpy(buf, value, length);
	buf[length] = 0;
	free(text);
	return length;
}

/* Replaces the key's value, or adds the key to its section, or adds the section at the end. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
	char *text = load(path);
	struct place p;

	if (text == NULL)
	{
		text = calloc(1, 1);
	}
	find(text, section, key, &p);

	FILE *f = fopen(path, "wb");

	if (f == NULL)
	{
		free(text);
		return 0;
	}
	if (p.line != NULL)
	{
		fprintf(f, "%.*s%s=%s%s", (int) (p.line - text), text, key, value, p.line_end);
	}
	else if (p.section_end != NULL)
	{
		fprintf(f, "%.*s\n%s=%s%s", (int) (p.section_end - text), text, key, value, p.section_end);
	}
	else
	{
		size_t size = strlen(text);

		fprintf(f, "%s%s[%s]\n%s=%s\n", text, size > 0 && text[size - 1] != '\n' ? "\n" : "", section, key, value);
	}
	fclose(f);
	free(text);
	return 1;
}
