/*
 * Stand-in for kernel32's GetPrivateProfileString (Windows), reading INI files for
 * ExchangeBackup under Mono, which passes the strings as UTF-8 char *.
 * Build: gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Cuts the blanks off both ends of s in place and returns its new start. */
static char *trim(char *s)
{
	char *end;

	while (isspace((unsigned char)*s))
	{
		s++;
	}
	end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
	{
		end--;
	}
	*end = '\0';
	return s;
}

/*
 * Copies value into result as Windows does: truncated to size-1 chars and NUL-terminated; the
 * return is the number of chars copied, or size-1 when the value did not fit. A cut never
 * splits a UTF-8 character, so Mono can convert what is copied.
 */
static int copyValue(const char *value, char *result, int size)
{
	int n = (int)strlen(value);
	int fits = 1;

	if (size <= 0)
	{
		return 0;
	}
	if (n > size - 1)
	{
		n = size - 1;
		fits = 0;
		while (n > 0 && ((unsigned char)value[n] & 0xC0) == 0x80)
		{
			n--;
		}
	}
	memcpy(result, value, n);
	result[n] = '\0';
	return fits ? n : size - 1;
}

/*
 * Looks up key in section of the INI file fileName, both matched without regard to case, and
 * copies its trimmed value into result; when the file, section or key is missing, copies
 * defaultValue (NULL means "").
 */
int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue, char *result, int size, const char *fileName)
{
	FILE *file;
	char *line = NULL;
	size_t capacity = 0;
	int inSection = 0;
	int first = 1;
	int copied = -1;

	file = fileName == NULL ? NULL : fopen(fileName, "r");
	if (file != NULL)
	{
		while (copied < 0 && getline(&line, &capacity, file) != -1)
		{
			char *text = line;
			char *end;

			if (first && strncmp(text, "\xEF\xBB\xBF", 3) == 0)
			{
				text += 3;
			}
			first = 0;
			text = trim(text);
			if (*text == '[')
			{
				end = strchr(text, ']');
				if (end != NULL)
				{
					*end = '\0';
					inSection = section != NULL && strcasecmp(trim(text + 1), section) == 0;
				}
			}
			else if (inSection && *text != ';')
			{
				end = strchr(text, '=');
				if (end != NULL && key != NULL)
				{
					*end = '\0';
					if (strcasecmp(trim(text), key) == 0)
					{
						copied = copyValue(trim(end + 1), result, size);
					}
				}
			}
		}
		free(line);
		fclose(file);
	}
	if (copied < 0)
	{
		copied = copyValue(defaultValue == NULL ? "" : defaultValue, result, size);
	}
	return copied;
}
