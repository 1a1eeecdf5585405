/*
 * The vehicle side of the RP1210 driver stand-in (see rp1210.h): J1939, CAN and NULL clients.
 * Everything it answers comes from these keys of the adapter file (stubs/adapter/adapter.h);
 * numbers are decimal, or hexadecimal after "0x":
 *
 *   MESSAGE=<timestamp> <pgn> <priority> <source> <destination> [<data>]
 *       One J1939 message a line; ReadMessage hands them to each J1939 client in file order, one a
 *       call, in RP1210's J1939 layout (4-byte big-endian timestamp in the vendor INI's
 *       TimestampWeight ticks, 3-byte PGN low byte first, priority, source, destination, data).
 *       <data> is hex digits, two a byte, e.g. 0102FF.
 *   SPEED=<text>       SendCommand 45 (connection speed) answers it as ASCII, e.g. 250000.
 *   BATTERY=<text>     SendCommand 14 with the data {4, 3} (battery voltage) answers it as ASCII.
 *   SendCommand 256 (suspend CAN network traffic) is accepted.
 *   CONFIG=<parameter> <value>
 *       RP1210_Ioctl GET_CONFIG (0x01), one line a parameter, e.g. the cable id items
 *       0x010000-0x010003; a parameter without a line is not supported.
 *   BUSSTAT=<parameter> <value>
 *       The bus statistics Ioctl (0x8001), one line a statistic (the BusStatsParamId values); a
 *       statistic without a line counts 0. The clear Ioctl (0x8002) zeroes the statistics it names
 *       for that client: from then on it reads what the file's value has grown by since.
 * A command or Ioctl whose key is absent answers ERR_COMMAND_NOT_SUPPORTED; while the adapter
 * file is absent everything answers ERR_HARDWARE_NOT_RESPONDING.
 */
#include "rp1210.h"
#include "../adapter/adapter.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IOCTL_GET_CONFIG 0x01
#define IOCTL_GET_BUS_STATS 0x8001
#define IOCTL_CLEAR_BUS_STATS 0x8002
#define J1939_MAX_DATA 1785

/* RP1210's SCONFIG_LIST, filled in place. */
struct config_item {
	unsigned int parameter, value;
};
struct config_list {
	unsigned int count;
	struct config_item *items;
};

/* Reads count numbers from the front of text; returns the rest, or NULL when one is missing. */
static char *numbers(char *text, unsigned long *out, int count)
{
	char *end;
	while (count-- > 0) {
		*out++ = strtoul(text, &end, 0);
		if (end == text || (*end != '\0' && *end != ' ' && *end != '\t'))
			return NULL;
		text = end;
	}
	while (*text == ' ' || *text == '\t')
		text++;
	return text;
}

/* One MESSAGE line in RP1210's J1939 layout; returns its length, 0 when the line is malformed. */
static int j1939_message(char *line, unsigned char *out)
{
	unsigned long f[5];
	char *data = numbers(line, f, 5);
	size_t i, n;

	if (data == NULL || strspn(data, "0123456789abcdefABCDEF") != strlen(data) || strlen(data) % 2 != 0
	    || (n = strlen(data) / 2) > J1939_MAX_DATA)
		return 0;
	out[0] = f[0] >> 24;
	out[1] = f[0] >> 16;
	out[2] = f[0] >> 8;
	out[3] = f[0];
	out[4] = f[1];
	out[5] = f[1] >> 8;
	out[6] = f[1] >> 16;
	out[7] = f[2];
	out[8] = f[3];
	out[9] = f[4];
	for (i = 0; i < n; i++)
		if (sscanf(data + 2 * i, "%2hhx", &out[10 + i]) != 1)
			return 0;
	return (int)(10 + n);
}

short j1939_read(struct client *c, const char *path, unsigned char *buffer, short size)
{
	unsigned char message[10 + J1939_MAX_DATA];
	char line[4096];
	int length = 0;

	if (!adapter_present(path))
		return -ERR_HARDWARE_NOT_RESPONDING;
	if (c->kind != KIND_J1939)
		return 0;
	while (length == 0 && adapter_get_nth(path, "MESSAGE", c->next_message, line, sizeof line)) {
		c->next_message++;
		length = j1939_message(line, message);
	}
	if (length > size)
		return -ERR_MESSAGE_TOO_LONG;
	memcpy(buffer, message, length);
	return (short)length;
}

/* J1939 layout: 3-byte PGN, priority, source, destination, then the data. */
short j1939_send(struct client *c, const char *path, const unsigned char *message, short size)
{
	(void)c; (void)path; (void)message;
	return size > 6 + J1939_MAX_DATA ? ERR_MESSAGE_TOO_LONG : 0;
}

/* Copies the value of the key, as ASCII with its NUL, into data. */
static short answer(const char *path, const char *key, unsigned char *data, short size)
{
	char value[256];
	if (!adapter_get_nth(path, key, 0, value, sizeof value))
		return ERR_COMMAND_NOT_SUPPORTED;
	if (data == NULL || (size_t)size < strlen(value) + 1)
		return ERR_MESSAGE_TOO_LONG;
	memcpy(data, value, strlen(value) + 1);
	return 0;
}

short j1939_command(struct client *c, const char *path, short command, unsigned char *data, short size)
{
	(void)c;
	if (!adapter_present(path))
		return ERR_HARDWARE_NOT_RESPONDING;
	if (command == 45)
		return answer(path, "SPEED", data, size);
	if (command == 14 && data != NULL && size >= 2 && data[0] == 4 && data[1] == 3)
		return answer(path, "BATTERY", data, size);
	/* 256: SuspendCanNetworkTraffic, which the tool sends before it reads; accepted. */
	if (command == 256)
		return 0;
	return ERR_COMMAND_NOT_SUPPORTED;
}

/* The value of the "<key>=<parameter> <value>" line for this parameter; returns 1 when found. */
static int pair(const char *path, const char *key, unsigned int parameter, unsigned int *value)
{
	char line[4096];
	unsigned long f[2];
	int i;
	for (i = 0; adapter_get_nth(path, key, i, line, sizeof line); i++) {
		if (numbers(line, f, 2) != NULL && f[0] == parameter) {
			*value = (unsigned int)f[1];
			return 1;
		}
	}
	return 0;
}

static unsigned int *cleared(struct client *c, unsigned int parameter)
{
	int i;
	for (i = 0; i < c->cleared_count; i++)
		if (c->cleared[i][0] == parameter)
			return c->cleared[i];
	return NULL;
}

short j1939_ioctl(struct client *c, const char *path, int id, void *input, void *output)
{
	struct config_list *list = input;
	unsigned int i, value, *zero;
	(void)output;

	if (!adapter_present(path))
		return ERR_HARDWARE_NOT_RESPONDING;
	if (id != IOCTL_GET_CONFIG && id != IOCTL_GET_BUS_STATS && id != IOCTL_CLEAR_BUS_STATS)
		return ERR_COMMAND_NOT_SUPPORTED;
	if (list == NULL)
		return ERR_INVALID_COMMAND;
	for (i = 0; i < list->count; i++) {
		struct config_item *item = &list->items[i];
		if (id == IOCTL_GET_CONFIG) {
			if (!pair(path, "CONFIG", item->parameter, &item->value))
				return ERR_COMMAND_NOT_SUPPORTED;
			continue;
		}
		if (!pair(path, "BUSSTAT", item->parameter, &value))
			value = 0;
		zero = cleared(c, item->parameter);
		if (id == IOCTL_GET_BUS_STATS) {
			item->value = zero == NULL ? value : value >= zero[1] ? value - zero[1] : 0;
			continue;
		}
		if (zero == NULL) {
			if (c->cleared_count == 128)
				return ERR_INVALID_COMMAND;
			zero = c->cleared[c->cleared_count++];
			zero[0] = item->parameter;
		}
		zero[1] = value;
	}
	return 0;
}
