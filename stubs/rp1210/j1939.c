/* The vehicle side of the RP1210 driver stand-in (see rp1210.h): J1939, CAN and NULL clients. */
#include "rp1210.h"

short j1939_read(struct client *c, const char *path, unsigned char *buffer, short size)
{
	(void)c; (void)path; (void)buffer; (void)size;
	return 0;
}

short j1939_send(struct client *c, const char *path, const unsigned char *message, short size)
{
	(void)c; (void)path; (void)message; (void)size;
	return 0;
}

short j1939_command(struct client *c, const char *path, short command, unsigned char *data, short size)
{
	(void)c; (void)path; (void)data; (void)size; (void)command;
	return ERR_COMMAND_NOT_SUPPORTED;
}

short j1939_ioctl(struct client *c, const char *path, int id, void *input, void *output)
{
	(void)c; (void)path; (void)id; (void)input; (void)output;
	return ERR_COMMAND_NOT_SUPPORTED;
}
