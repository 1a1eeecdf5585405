/*
 * Stand-in for the few functions of Windows' KERNEL32 that the product imports, built as
 * libKERNEL32.so so that [DllImport("KERNEL32")] resolves under Mono (LD_LIBRARY_PATH).
 *
 * - GetPrivateProfileString / WritePrivateProfileString read and write INI files with Windows'
 *   rules: a bare file name lives in the Windows folder (the WINDIR environment variable), '\'
 *   separates folders, file, section and key names match without regard to case, a missing value
 *   gives the default.
 * - LoadLibraryA / GetProcAddress / FreeLibrary: "NAME.dll" loads libNAME.so through the usual
 *   search (LD_LIBRARY_PATH included).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_PATH_LEN 4096
#define MAX_LINE 4096

/* Turns a Windows path into this machine's: '\' becomes '/', a bare name goes to WINDIR, and
 * the last part is matched without regard to case when the exact name does not exist. */
static void resolve_path(const char *name, char *out, size_t size)
{
	char path[MAX_PATH_LEN];
	const char *windir = getenv("WINDIR");
	size_t i;

	if (strchr(name, '\\') == NULL && strchr(name, '/') == NULL)
		snprintf(path, sizeof path, "%s/%s", windir ? windir : ".", name);
	else
		snprintf(path, sizeof path, "%s", name);
	for (i = 0; path[i]; i++)
		if (path[i] == '\\')
			path[i] = '/';
	snprintf(out, size, "%s", path);

	FILE *f = fopen(path, "r");
	if (f != NULL) {
		fclose(f);
		return;
	}
	char *slash = strrchr(path, '/');
	const char *base = slash ? slash + 1 : path;
	const char *dir = ".";
	if (slash) {
		*slash = '\0';
		dir = path[0] ? path : "/";
	}
	DIR *d = opendir(dir);
	if (d == NULL)
		return;
	struct dirent *e;
	while ((e = readdir(d)) != NULL) {
		if (strcasecmp(e->d_name, base) == 0) {
			snprintf(out, size, "%s/%s", dir, e->d_name);
			break;
		}
	}
	closedir(d);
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

/* If the line is "[name]", returns the trimmed name in place; else NULL. */
static char *section_name(char *line)
{
	char *s = trim(line);
	char *close;
	if (*s != '[' || (close = strchr(s, ']')) == NULL)
		return NULL;
	*close = '\0';
	return trim(s + 1);
}

static void copy_out(const char *value, char *buffer, unsigned int size, unsigned int *length)
{
	size_t n = strlen(value);
	if (size == 0) {
		*length = 0;
		return;
	}
	if (n > size - 1)
		n = size - 1;
	memcpy(buffer, value, n);
	buffer[n] = '\0';
	*length = (unsigned int)n;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
				     char *buffer, unsigned int size, const char *file)
{
	char path[MAX_PATH_LEN], line[MAX_LINE], value[MAX_LINE];
	unsigned int length = 0;
	int in_section = 0, found = 0;
	FILE *f;

	snprintf(value, sizeof value, "%s", def ? def : "");
	snprintf(value, sizeof value, "%s", trim(value));
	if (section != NULL && key != NULL && file != NULL) {
		resolve_path(file, path, sizeof path);
		f = fopen(path, "r");
		while (f != NULL && !found && fgets(line, sizeof line, f) != NULL) {
			char *name = section_name(line);
			if (name != NULL) {
				in_section = strcasecmp(name, section) == 0;
				continue;
			}
			char *eq = strchr(line, '=');
			if (!in_section || eq == NULL || line[0] == ';')
				continue;
			*eq = '\0';
			if (strcasecmp(trim(line), key) != 0)
				continue;
			char *v = trim(eq + 1);
			size_t n = strlen(v);
			/* A value in matching quotes is given without them. */
			if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) {
				v[n - 1] = '\0';
				v++;
			}
			snprintf(value, sizeof value, "%s", v);
			found = 1;
		}
		if (f != NULL)
			fclose(f);
	}
	copy_out(value, buffer, size, &length);
	return length;
}

unsigned int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
				      char *buffer, unsigned int size, const char *file)
{
	return GetPrivateProfileString(section, key, def, buffer, size, file);
}

/* Rewrites the file with key=value set in the section (added where missing); a NULL value
 * deletes the key, a NULL key deletes the section. Returns nonzero on success. */
int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	char path[MAX_PATH_LEN], line[MAX_LINE], copy[MAX_LINE];
	char *text = NULL;
	size_t text_size = 0;
	FILE *out, *in;
	int in_section = 0, seen_section = 0, written = 0;

	if (section == NULL || file == NULL)
		return 0;
	resolve_path(file, path, sizeof path);
	out = open_memstream(&text, &text_size);
	if (out == NULL)
		return 0;
	in = fopen(path, "r");
	while (in != NULL && fgets(line, sizeof line, in) != NULL) {
		size_t n = strlen(line);
		if (n > 0 && line[n - 1] != '\n')
			strcat(line, "\n");
		snprintf(copy, sizeof copy, "%s", line);
		char *name = section_name(copy);
		if (name != NULL) {
			/* Leaving the wanted section without meeting the key: add it at its end. */
			if (in_section && !written && key != NULL && value != NULL) {
				fprintf(out, "%s=%s\n", key, value);
				written = 1;
			}
			in_section = strcasecmp(name, section) == 0;
			seen_section |= in_section;
			if (in_section && key == NULL)
				continue;
			fputs(line, out);
			continue;
		}
		if (in_section) {
			char *eq = strchr(copy, '=');
			if (key == NULL)
				continue;
			if (eq != NULL && copy[0] != ';') {
				*eq = '\0';
				if (strcasecmp(trim(copy), key) == 0) {
					if (value != NULL && !written)
						fprintf(out, "%s=%s\n", key, value);
					written = 1;
					continue;
				}
			}
		}
		fputs(line, out);
	}
	if (in != NULL)
		fclose(in);
	if (key != NULL && value != NULL && !written) {
		if (!seen_section)
			fprintf(out, "[%s]\n", section);
		fprintf(out, "%s=%s\n", key, value);
	}
	fclose(out);

	FILE *f = fopen(path, "w");
	if (f != NULL) {
		fwrite(text, 1, text_size, f);
		fclose(f);
	}
	free(text);
	return f != NULL;
}

void *LoadLibraryA(const char *name)
{
	char path[MAX_PATH_LEN], base[MAX_PATH_LEN], so[MAX_PATH_LEN];
	size_t i, n;

	snprintf(path, sizeof path, "%s", name);
	for (i = 0; path[i]; i++)
		if (path[i] == '\\')
			path[i] = '/';
	char *slash = strrchr(path, '/');
	snprintf(base, sizeof base, "%s", slash ? slash + 1 : path);
	n = strlen(base);
	if (n > 4 && strcasecmp(base + n - 4, ".dll") == 0)
		base[n - 4] = '\0';
	if (slash) {
		*slash = '\0';
		snprintf(so, sizeof so, "%s/lib%s.so", path, base);
		void *handle = dlopen(so, RTLD_NOW);
		if (handle != NULL)
			return handle;
	}
	snprintf(so, sizeof so, "lib%s.so", base);
	return dlopen(so, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
	return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
	return module != NULL && dlclose(module) == 0;
}
