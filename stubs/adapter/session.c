/*
 * Stand-in for a USB-Link adapter's configuration server: its answers to USBLink2Client's
 * configuration session (see adapter.h), read from the adapter file. Shared by the RP1210 driver
 * stand-in (over USB) and the wireless adapter stand-in (over TCP port 1717).
 *
 * The format is USBLink2Client's: a request is one command byte (StartConfigSession's is followed
 * by the serial number the client means, empty while not known); the reply is the success byte
 * (1 done, 0 failed), then the value as ASCII text; two values are separated by 0x01.
 *
 * Adapter file keys, one a request (a request whose key is missing fails):
 *   SERVER_MODE          StartConfigSession: a WvlServerMode name (Idle, Connected, Configuration);
 *                        without it the adapter refuses sessions (start and end fail). A serial
 *                        number in the request other than SERIAL_NUMBER fails the start too.
 *   DEVICE_TYPE          a Usblink2DeviceType name (USB_Only, USB_WiFi, USB_Bluetooth, USB_WiFiBt,
 *                        CIL7_USB_Only, EDL3_USB_Only)
 *   SERIAL_NUMBER, FIRMWARE_VERSION (e.g. 1.2), WARRANTY_DATE, STATION_NAME
 *   CABLE_ID             a CableIDInfo name (Model_Deutsch9Pin, Model_Deutsch6Pin, Model_Obd2)
 *   WIRELESS_MODE        a WirelessMode name (WirelessMode80211b, ..., WirelessMode80211bgn)
 *   MAC_ADDRESS, BT_MAC_ADDRESS, BT_NAME
 *   BT_DISCOVERY, DHCP   1 or 0
 *   OPERATING_MODE       Infrastructure, AdHoc or MicroAP; FREQUENCY: Automatic, GHz2_4 or GHz5_0
 *   IP_ADDRESS, SUBNET_MASK, DEFAULT_GATEWAY, SSID
 *   SECURITY             Disabled, Wep or Wpa; NETWORK_KEY_INDEX (0-3) and NETWORK_KEY
 *   MICRO_AP_IP_ADDRESS, DEFAULT_NAME
 */
#include "adapter.h"
#include <stdio.h>
#include <string.h>

#define END_SESSION 0x02

static const struct {
	unsigned char command;
	const char *key;
	const char *second; /* the second value of a two-value reply */
} answers[] = {
	{ START_SESSION, "SERVER_MODE", NULL },
	{ 0x03, "DEVICE_TYPE", NULL },
	{ 0x10, "SERIAL_NUMBER", NULL },
	{ 0x11, "FIRMWARE_VERSION", NULL },
	{ 0x12, "WARRANTY_DATE", NULL },
	{ 0x13, "CABLE_ID", NULL },
	{ 0x14, "STATION_NAME", NULL },
	{ 0x15, "WIRELESS_MODE", NULL },
	{ 0x16, "BT_MAC_ADDRESS", NULL },
	{ 0x17, "MAC_ADDRESS", NULL },
	{ 0x18, "BT_NAME", NULL },
	{ 0x19, "BT_DISCOVERY", NULL },
	{ 0x1A, "OPERATING_MODE", "FREQUENCY" },
	{ 0x1B, "IP_ADDRESS", NULL },
	{ 0x1C, "SUBNET_MASK", NULL },
	{ 0x1D, "DEFAULT_GATEWAY", NULL },
	{ 0x1E, "DHCP", NULL },
	{ 0x1F, "SSID", NULL },
	{ 0x20, "SECURITY", NULL },
	{ 0x21, "NETWORK_KEY_INDEX", "NETWORK_KEY" },
	{ 0x22, "MICRO_AP_IP_ADDRESS", NULL },
	{ 0x23, "DEFAULT_NAME", NULL },
};

int session_answer(const char *path, const unsigned char *request, int length, unsigned char *reply, int size)
{
	char first[256], second[256], serial[256], wanted[256];
	size_t i;

	reply[0] = 0;
	if (length < 1 || size < 2)
		return 1;
	if (request[0] == END_SESSION) {
		reply[0] = adapter_get_nth(path, "SERVER_MODE", 0, first, sizeof first);
		return 1;
	}
	for (i = 0; i < sizeof answers / sizeof answers[0] && answers[i].command != request[0]; i++)
		;
	if (i == sizeof answers / sizeof answers[0] || !adapter_get_nth(path, answers[i].key, 0, first, sizeof first))
		return 1;
	if (answers[i].second != NULL && !adapter_get_nth(path, answers[i].second, 0, second, sizeof second))
		return 1;
	if (request[0] == START_SESSION && length > 1) {
		snprintf(wanted, sizeof wanted, "%.*s", length - 1, (const char *)request + 1);
		if (!adapter_get_nth(path, "SERIAL_NUMBER", 0, serial, sizeof serial) || strcmp(serial, wanted) != 0)
			return 1;
	}
	if (answers[i].second != NULL)
		snprintf((char *)reply + 1, size - 1, "%s\001%s", first, second);
	else
		snprintf((char *)reply + 1, size - 1, "%s", first);
	reply[0] = 1;
	return 1 + (int)strlen((char *)reply + 1);
}
