/*
 * Stand-in for wireless USB-Link adapters, which we lack: a program that, for each adapter file it
 * is given (stubs/adapter/adapter.h), while that file exists,
 * - sends the adapter's beacon every second to UDP port 9297 at the adapter's own address
 *   (IP_ADDRESS, an address of this machine, where the program that listens for beacons runs):
 *   IP_ADDRESS, SERIAL_NUMBER, STATION_NAME, TATTLE_TALE, SERVER_MODE and, when the file has it,
 *   PROTOCOL_VERSION (2: a USB-Link 3), split by 0x01;
 * - answers configuration sessions on IP_ADDRESS TCP port 1717 (stubs/adapter/session.c).
 * Adapters may share an address: a session belongs to the adapter whose serial number its
 * StartConfigSession names (the first at that address when it names none).
 * Usage: usblink-wireless ADAPTER_FILE...
 */
#define _GNU_SOURCE
#include "../adapter/adapter.h"
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define BEACON_PORT 9297
#define SESSION_PORT 1717
#define MAX_LISTENERS 16
#define MAX_CONNECTIONS 32

static char **files;
static int file_count;
static int beaconing[64];

static struct { char address[64]; int fd; } listeners[MAX_LISTENERS];
static int listener_count;

static struct { int fd; int listener; int adapter; } connections[MAX_CONNECTIONS];

static const char *value(int adapter, const char *key, char *text, size_t size)
{
	return adapter_get(files[adapter], key, "", text, size);
}

/* Listens on address:1717 once for each address the adapters have. */
static void listen_on(const char *address)
{
	struct sockaddr_in sa;
	int i, fd, on = 1;

	for (i = 0; i < listener_count; i++)
		if (strcmp(listeners[i].address, address) == 0)
			return;
	memset(&sa, 0, sizeof sa);
	sa.sin_family = AF_INET;
	sa.sin_port = htons(SESSION_PORT);
	if (listener_count == MAX_LISTENERS || inet_pton(AF_INET, address, &sa.sin_addr) != 1)
		return;
	fd = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	if (bind(fd, (struct sockaddr *)&sa, sizeof sa) != 0 || listen(fd, 8) != 0) {
		fprintf(stderr, "usblink-wireless: cannot listen on %s:%d\n", address, SESSION_PORT);
		close(fd);
		fd = -1;
	}
	snprintf(listeners[listener_count].address, sizeof listeners[0].address, "%s", address);
	listeners[listener_count++].fd = fd;
}

static void send_beacons(int udp)
{
	char ip[64], serial[256], name[256], tattle[256], mode[64], version[16], beacon[1024];
	struct sockaddr_in to;
	int i, n, present;

	for (i = 0; i < file_count; i++) {
		present = adapter_present(files[i]);
		value(i, "SERIAL_NUMBER", serial, sizeof serial);
		if (present != beaconing[i])
			printf("%s %s\n", present ? "beaconing" : "stopped", files[i]);
		beaconing[i] = present;
		if (!present)
			continue;
		value(i, "IP_ADDRESS", ip, sizeof ip);
		listen_on(ip);
		memset(&to, 0, sizeof to);
		to.sin_family = AF_INET;
		to.sin_port = htons(BEACON_PORT);
		if (inet_pton(AF_INET, ip, &to.sin_addr) != 1)
			continue;
		n = snprintf(beacon, sizeof beacon, "%s\001%s\001%s\001%s\001%s", ip, serial,
			     value(i, "STATION_NAME", name, sizeof name), value(i, "TATTLE_TALE", tattle, sizeof tattle),
			     value(i, "SERVER_MODE", mode, sizeof mode));
		if (adapter_get_nth(files[i], "PROTOCOL_VERSION", 0, version, sizeof version))
			n += snprintf(beacon + n, sizeof beacon - n, "\001%s", version);
		sendto(udp, beacon, n, 0, (struct sockaddr *)&to, sizeof to);
	}
}

/* The present adapter at the listener's address with this serial number (any, when empty). */
static int adapter_for(int listener, const char *wanted)
{
	char ip[64], serial[256];
	int i;

	for (i = 0; i < file_count; i++) {
		if (!adapter_present(files[i]) || strcmp(value(i, "IP_ADDRESS", ip, sizeof ip), listeners[listener].address) != 0)
			continue;
		if (*wanted == '\0' || strcmp(value(i, "SERIAL_NUMBER", serial, sizeof serial), wanted) == 0)
			return i;
	}
	return -1;
}

/* One request, one reply; StartConfigSession picks the adapter for the rest of the connection. */
static void serve(int c)
{
	unsigned char request[512], reply[512];
	char wanted[512];
	int length, n = (int)recv(connections[c].fd, request, sizeof request, 0);

	if (n <= 0) {
		close(connections[c].fd);
		connections[c].fd = -1;
		return;
	}
	if (request[0] == START_SESSION) {
		snprintf(wanted, sizeof wanted, "%.*s", n - 1, (const char *)request + 1);
		connections[c].adapter = adapter_for(connections[c].listener, wanted);
	}
	reply[0] = 0;
	length = 1;
	if (connections[c].adapter >= 0 && adapter_present(files[connections[c].adapter]))
		length = session_answer(files[connections[c].adapter], request, n, reply, sizeof reply);
	send(connections[c].fd, reply, length, MSG_NOSIGNAL);
}

static long long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

int main(int argc, char **argv)
{
	struct pollfd fds[MAX_LISTENERS + MAX_CONNECTIONS];
	int owner[MAX_LISTENERS + MAX_CONNECTIONS];
	long long next_beacon = 0, wait;
	int udp, i, count, c;

	if (argc < 2 || argc - 1 > (int)(sizeof beaconing / sizeof beaconing[0])) {
		fprintf(stderr, "Usage: %s ADAPTER_FILE...\n", argv[0]);
		return 2;
	}
	setvbuf(stdout, NULL, _IOLBF, 0);
	files = argv + 1;
	file_count = argc - 1;
	udp = socket(AF_INET, SOCK_DGRAM, 0);
	for (c = 0; c < MAX_CONNECTIONS; c++)
		connections[c].fd = -1;

	for (;;) {
		if (now_ms() >= next_beacon) {
			send_beacons(udp);
			next_beacon = now_ms() + 1000;
		}
		count = 0;
		for (i = 0; i < listener_count; i++) {
			if (listeners[i].fd >= 0) {
				fds[count].fd = listeners[i].fd;
				fds[count].events = POLLIN;
				owner[count++] = -1 - i;
			}
		}
		for (c = 0; c < MAX_CONNECTIONS; c++) {
			if (connections[c].fd >= 0) {
				fds[count].fd = connections[c].fd;
				fds[count].events = POLLIN;
				owner[count++] = c;
			}
		}
		wait = next_beacon - now_ms();
		if (poll(fds, count, wait > 0 ? (int)wait : 0) <= 0)
			continue;
		for (i = 0; i < count; i++) {
			if (!(fds[i].revents & (POLLIN | POLLHUP | POLLERR)))
				continue;
			if (owner[i] >= 0) {
				serve(owner[i]);
				continue;
			}
			int fd = accept(fds[i].fd, NULL, NULL);
			for (c = 0; c < MAX_CONNECTIONS && connections[c].fd >= 0; c++)
				;
			if (fd < 0 || c == MAX_CONNECTIONS) {
				if (fd >= 0)
					close(fd);
				continue;
			}
			connections[c].fd = fd;
			connections[c].listener = -1 - owner[i];
			connections[c].adapter = -1;
		}
	}
}
