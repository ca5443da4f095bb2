/*
 * Stand-in for the Windows kernel32 library on Linux: only GetPrivateProfileString, the one
 * kernel32 function that pic_bootloader calls (through [DllImport("kernel32")] in ReadSettings).
 * Built as bin/libkernel32.so beside the program, where Mono's DllImport finds it.
 * Reads a key from a section of an INI file as Windows does: '\' is a path separator, section
 * and key names match without regard to case, the value is trimmed, at most size - 1 characters
 * are copied, and the default comes back when the file, section or key is missing.
 * Returns the number of characters copied.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *text)
{
	char *end;

	while (isspace((unsigned char)*text))
		text++;
	end = text + strlen(text);
	while (end > text && isspace((unsigned char)end[-1]))
		*--end = '\0';
	return text;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
			    char *retVal, int size, const char *filePath)
{
	char path[4096], line[1024], *text, *sign;
	const char *value = def ? def : "";
	int inSection = 0;
	size_t count;
	FILE *file;

	snprintf(path, sizeof path, "%s", filePath);
	for (text = path; *text; text++)
		if (*text == '\\')
			*text = '/';

	file = fopen(path, "r");
	while (file && fgets(line, sizeof line, file)) {
		text = trim(line);
		if (*text == '[' && (sign = strchr(text, ']')) != NULL) {
			*sign = '\0';
			inSection = strcasecmp(trim(text + 1), section) == 0;
		} else if (inSection && (sign = strchr(text, '=')) != NULL) {
			*sign = '\0';
			if (strcasecmp(trim(text), key) == 0) {
				value = trim(sign + 1);
				break;
			}
		}
	}

	count = strlen(value);
	if (count > (size_t)size - 1)
		count = size - 1;
	memcpy(retVal, value, count);
	retVal[count] = '\0';
	if (file)
		fclose(file);
	return (int)count;
}
