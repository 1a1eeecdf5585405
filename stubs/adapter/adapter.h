/*
 * Stand-in for a USB-Link adapter, which we lack: what the adapter would answer is read from a
 * plain text "adapter file" (KEY=VALUE lines, '#' starts a comment, keys without regard to case,
 * a key may repeat: e.g. one MESSAGE line a J1939 message). Nothing an adapter answers is fixed in
 * this code. Shared by the RP1210 driver stand-in (stubs/rp1210) and the wireless adapter
 * stand-in (stubs/wireless).
 */
#ifndef ADAPTER_H
#define ADAPTER_H

#include <stddef.h>

/* Nonzero while the adapter file exists. */
int adapter_present(const char *path);

/* The value of the index-th (from 0) line with this key; returns 1 when found. */
int adapter_get_nth(const char *path, const char *key, int index, char *value, size_t size);

/* The value of the first line with this key, or def when there is none (returns the copy). */
const char *adapter_get(const char *path, const char *key, const char *def, char *value, size_t size);

/* A hash of the whole file (0 when absent), to see that it changed. */
unsigned long adapter_stamp(const char *path);

/* StartConfigSession's command byte, which names the adapter a session is for. */
#define START_SESSION 0x01

/* The adapter's answer to one configuration session request (request[0] is the command byte);
 * the reply begins with the success byte. Returns the reply's length. (stubs/adapter/session.c) */
int session_answer(const char *path, const unsigned char *request, int length, unsigned char *reply, int size);

#endif
