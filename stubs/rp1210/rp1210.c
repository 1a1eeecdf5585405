/* The RP1210 functions of the driver stand-in (see rp1210.h). */
#include "rp1210.h"
#include "../adapter/adapter.h"
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#ifndef DRIVER_NAME
#define DRIVER_NAME "RP1210"
#endif

#define MAX_CLIENTS 128

static struct client clients[MAX_CLIENTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

const char *adapter_path(void)
{
	const char *path = getenv(DRIVER_NAME "_ADAPTER");
	return path ? path : getenv("RP1210_ADAPTER");
}

static struct client *client_of(short id)
{
	return (id >= 0 && id < MAX_CLIENTS && clients[id].used) ? &clients[id] : NULL;
}

static unsigned int milliseconds(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (unsigned int)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* Queues one message for ReadMessage behind RP1210's 4-byte big-endian timestamp. */
static void queue_message(struct client *c, const unsigned char *data, int length)
{
	unsigned int now = milliseconds();
	int slot;
	if (c->queue_count == 16 || length + 4 > 512)
		return;
	slot = (c->queue_head + c->queue_count++) % 16;
	c->queue[slot][0] = now >> 24;
	c->queue[slot][1] = now >> 16;
	c->queue[slot][2] = now >> 8;
	c->queue[slot][3] = now;
	memcpy(c->queue[slot] + 4, data, length);
	c->queue_length[slot] = length + 4;
}

short RP1210_ClientConnect(void *hwnd, short device, const char *protocol, int tx, int rx, short packetize)
{
	enum client_kind kind;
	const char *channel;
	short id;
	(void)hwnd; (void)device; (void)tx; (void)rx; (void)packetize;

	if (protocol == NULL)
		return ERR_INVALID_PROTOCOL;
	if (strcasecmp(protocol, "USBWIFISETTINGS") == 0)
		kind = KIND_SETTINGS;
	else if (strncasecmp(protocol, "J1939", 5) == 0)
		kind = KIND_J1939;
	else if (strncasecmp(protocol, "CAN", 3) == 0)
		kind = KIND_CAN;
	else if (strcasecmp(protocol, "NULL") == 0)
		kind = KIND_NULL;
	else
		return ERR_INVALID_PROTOCOL;
	if (!adapter_present(adapter_path()))
		return ERR_HARDWARE_NOT_RESPONDING;

	pthread_mutex_lock(&lock);
	for (id = 0; id < MAX_CLIENTS && clients[id].used; id++)
		;
	if (id < MAX_CLIENTS) {
		memset(&clients[id], 0, sizeof clients[id]);
		clients[id].used = 1;
		clients[id].kind = kind;
		channel = strcasestr(protocol, "Channel=");
		clients[id].channel = channel ? atoi(channel + 8) : 1;
		clients[id].stamp = adapter_stamp(adapter_path());
		clients[id].reported = 1;
	}
	pthread_mutex_unlock(&lock);
	return id < MAX_CLIENTS ? id : ERR_CLIENT_AREA_FULL;
}

short RP1210_ClientDisconnect(short id)
{
	short result = ERR_INVALID_CLIENT_ID;
	pthread_mutex_lock(&lock);
	if (client_of(id) != NULL) {
		clients[id].used = 0;
		result = 0;
	}
	pthread_mutex_unlock(&lock);
	return result;
}

/* info[0] bit 0: the adapter is attached. Blocking, it waits until that differs from what this
 * client was last told (so a change between two calls is not missed) and answers
 * ERR_DLL_NOT_INITIALIZED ("lost"), or ERR_CLIENT_DISCONNECTED once the client is gone. */
short RP1210_GetHardwareStatus(short id, unsigned char *info, short size, short block)
{
	struct client *c = client_of(id);
	int present;
	if (c == NULL)
		return ERR_CLIENT_DISCONNECTED;
	present = adapter_present(adapter_path());
	if (info != NULL && size > 0) {
		memset(info, 0, size);
		info[0] = present ? 1 : 0;
	}
	if (!block) {
		c->reported = present;
		return present ? 0 : ERR_HARDWARE_NOT_RESPONDING;
	}
	while (adapter_present(adapter_path()) == c->reported) {
		usleep(100000);
		if (client_of(id) == NULL)
			return ERR_CLIENT_DISCONNECTED;
	}
	c->reported = !c->reported;
	return ERR_DLL_NOT_INITIALIZED;
}

short RP1210_SendMessage(short id, const unsigned char *message, short size, short notify, short block)
{
	unsigned char reply[512];
	short result;
	struct client *c;
	(void)notify; (void)block;

	pthread_mutex_lock(&lock);
	c = client_of(id);
	if (c == NULL)
		result = ERR_INVALID_CLIENT_ID;
	else if (!adapter_present(adapter_path()))
		result = ERR_HARDWARE_NOT_RESPONDING;
	else if (c->kind != KIND_SETTINGS)
		result = j1939_send(c, adapter_path(), message, size);
	else {
		queue_message(c, reply, session_answer(adapter_path(), message, size, reply, sizeof reply - 4));
		result = 0;
	}
	pthread_mutex_unlock(&lock);
	return result;
}

/* Settings clients get the queued replies first; when there is none and the adapter file has
 * changed, the 9-byte settings-changed broadcast. */
short RP1210_ReadMessage(short id, unsigned char *buffer, short size, short block)
{
	static const unsigned char changed[] = { 3, 3, 0, 0, 0xFF };
	short result = 0;
	struct client *c;
	(void)block;

	pthread_mutex_lock(&lock);
	c = client_of(id);
	if (c == NULL)
		result = -ERR_INVALID_CLIENT_ID;
	else if (c->kind != KIND_SETTINGS)
		result = j1939_read(c, adapter_path(), buffer, size);
	else {
		unsigned long stamp = adapter_stamp(adapter_path());
		if (c->queue_count == 0 && stamp != 0 && stamp != c->stamp) {
			c->stamp = stamp;
			queue_message(c, changed, sizeof changed);
		}
		if (c->queue_count > 0) {
			int slot = c->queue_head;
			result = c->queue_length[slot];
			if (result > size)
				result = -ERR_MESSAGE_TOO_LONG;
			else
				memcpy(buffer, c->queue[slot], result);
			c->queue_head = (slot + 1) % 16;
			c->queue_count--;
		}
	}
	pthread_mutex_unlock(&lock);
	return result;
}

/* Settings clients accept 3 (reset device) and 18; the rest goes to the vehicle side. */
short RP1210_SendCommand(short command, short id, unsigned char *data, short size)
{
	short result;
	struct client *c;

	pthread_mutex_lock(&lock);
	c = client_of(id);
	if (c == NULL)
		result = ERR_INVALID_CLIENT_ID;
	else if (c->kind == KIND_SETTINGS)
		result = (command == 3 || command == 18) ? 0 : ERR_COMMAND_NOT_SUPPORTED;
	else
		result = j1939_command(c, adapter_path(), command, data, size);
	pthread_mutex_unlock(&lock);
	return result;
}

short RP1210_Ioctl(short id, int ioctl, void *input, void *output)
{
	short result;
	struct client *c;

	pthread_mutex_lock(&lock);
	c = client_of(id);
	result = c == NULL ? ERR_INVALID_CLIENT_ID : j1939_ioctl(c, adapter_path(), ioctl, input, output);
	pthread_mutex_unlock(&lock);
	return result;
}

/* A text for each error code this driver returns; 0 when the code is known. */
short RP1210_GetErrorMsg(short code, char *text)
{
	static const struct { short code; const char *text; } messages[] = {
		{ ERR_DLL_NOT_INITIALIZED, "The adapter was lost" },
		{ ERR_INVALID_CLIENT_ID, "Invalid client id" },
		{ ERR_CLIENT_AREA_FULL, "No more clients can connect" },
		{ ERR_INVALID_PROTOCOL, "The protocol is not supported" },
		{ ERR_MESSAGE_TOO_LONG, "The message is longer than the buffer" },
		{ ERR_HARDWARE_NOT_RESPONDING, "The adapter is not connected (" DRIVER_NAME ")" },
		{ ERR_COMMAND_NOT_SUPPORTED, "The command is not supported" },
		{ ERR_INVALID_COMMAND, "Invalid command" },
		{ ERR_CLIENT_DISCONNECTED, "The client is disconnected" },
	};
	size_t i;
	for (i = 0; i < sizeof messages / sizeof messages[0]; i++) {
		if (messages[i].code == code) {
			strcpy(text, messages[i].text);
			return 0;
		}
	}
	sprintf(text, "Unknown error code %d", code);
	return ERR_INVALID_COMMAND;
}
