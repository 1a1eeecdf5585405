/* Reads the adapter file of the adapter stand-ins (see adapter.h). */
#include "adapter.h"
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

int adapter_present(const char *path)
{
	struct stat st;
	return path != NULL && stat(path, &st) == 0;
}

static char *trim(char *s)
{
	char *end;
	while (isspace((unsigned char)*s))
		s++;
	end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = '\0';
	return s;
}

int adapter_get_nth(const char *path, const char *key, int index, char *value, size_t size)
{
	char line[4096];
	int found = 0;
	FILE *f = path ? fopen(path, "r") : NULL;

	while (f != NULL && !found && fgets(line, sizeof line, f) != NULL) {
		char *eq = strchr(line, '=');
		char *name = trim(line);
		if (*name == '#' || eq == NULL)
			continue;
		*eq = '\0';
		if (strcasecmp(trim(name), key) != 0 || index-- > 0)
			continue;
		snprintf(value, size, "%s", trim(eq + 1));
		found = 1;
	}
	if (f != NULL)
		fclose(f);
	return found;
}

const char *adapter_get(const char *path, const char *key, const char *def, char *value, size_t size)
{
	if (!adapter_get_nth(path, key, 0, value, size))
		snprintf(value, size, "%s", def);
	return value;
}

unsigned long adapter_stamp(const char *path)
{
	unsigned long hash = 5381;
	int c;
	FILE *f = path ? fopen(path, "r") : NULL;

	if (f == NULL)
		return 0;
	while ((c = fgetc(f)) != EOF)
		hash = hash * 33 + (unsigned char)c;
	fclose(f);
	return hash ? hash : 1;
}
