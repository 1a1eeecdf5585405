/* The adapter stand-ins' answers to USBLink2Client's configuration session (see adapter.h). */
#include "adapter.h"

int session_answer(const char *path, const unsigned char *request, int length, unsigned char *reply, int size)
{
	(void)path; (void)request; (void)length; (void)size;
	reply[0] = 0; /* not written yet: every request fails */
	return 1;
}
