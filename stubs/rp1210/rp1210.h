/*
 * Stand-in for the RP1210 driver of a USB-attached adapter (libCULN3R32.so, libCIL7R32.so and the
 * other driver names are built from this one source with -DDRIVER_NAME). The adapter itself is a
 * plain text adapter file (stubs/adapter/adapter.h) named by the environment variable
 * <DRIVER_NAME>_ADAPTER, else RP1210_ADAPTER: the adapter is attached while that file exists.
 */
#ifndef RP1210_H
#define RP1210_H

#define ERR_DLL_NOT_INITIALIZED 128
#define ERR_INVALID_CLIENT_ID 129
#define ERR_CLIENT_AREA_FULL 131
#define ERR_INVALID_PROTOCOL 136
#define ERR_MESSAGE_TOO_LONG 141
#define ERR_HARDWARE_NOT_RESPONDING 142
#define ERR_COMMAND_NOT_SUPPORTED 143
#define ERR_INVALID_COMMAND 144
#define ERR_CLIENT_DISCONNECTED 148

enum client_kind { KIND_SETTINGS, KIND_J1939, KIND_CAN, KIND_NULL };

struct client {
	int used;
	enum client_kind kind;
	int channel;          /* J1939 "Channel=N", else 1 */
	int next_message;     /* J1939: index of the next MESSAGE line to hand out */
	unsigned long stamp;  /* settings: the adapter file as last seen */
	int reported;         /* whether the adapter was attached at the last hardware status */
	unsigned char queue[16][512];
	int queue_length[16];
	int queue_head, queue_count;
	unsigned int cleared[128][2]; /* bus statistics zeroed by the clear Ioctl: id, file value then */
	int cleared_count;
};

const char *adapter_path(void);

/* The vehicle side of the driver (stubs/rp1210/j1939.c): J1939, CAN and NULL clients. */
short j1939_read(struct client *c, const char *path, unsigned char *buffer, short size);
short j1939_send(struct client *c, const char *path, const unsigned char *message, short size);
short j1939_command(struct client *c, const char *path, short command, unsigned char *data, short size);
short j1939_ioctl(struct client *c, const char *path, int id, void *input, void *output);

#endif
