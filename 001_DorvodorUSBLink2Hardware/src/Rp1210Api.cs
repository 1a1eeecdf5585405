/*
 * Binds the same six RP1210 entry points to two driver DLLs, one class per adapter family. The
 * signatures are identical, so code can switch drivers by switching class. Each call's short
 * result is the driver's return code, passed through unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// The RP1210 functions of the USB-Link2 (INLINE7) driver
	/// </summary>
	public static class Rp1210Api
	{
		/// <summary>
		/// The DLL is located when a function is first called, so a missing driver surfaces then as
		/// DllNotFoundException, not when the class is loaded.
		/// </summary>
		const string Driver = "CIL7R32.dll";

		/// <summary>
		/// Only this function takes a string, so only it sets CharSet.Ansi, for the protocol name.
		/// </summary>
		[DllImport(Driver, CharSet = CharSet.Ansi)]
		public static extern short RP1210_ClientConnect(int hwnd, short deviceId, string protocol, int tx, int rx, short packetize);

		[DllImport(Driver)]
		public static extern short RP1210_ClientDisconnect(short clientId);

		[DllImport(Driver)]
		public static extern short RP1210_SendMessage(short clientId, byte[] message, short size, short notify, short block);

		[DllImport(Driver)]
		public static extern short RP1210_ReadMessage(short clientId, byte[] message, short size, short block);

		[DllImport(Driver)]
		public static extern short RP1210_GetHardwareStatus(short clientId, byte[] info, short size, short block);

		/// <summary>
		/// Unlike the other functions, this one takes the command number before the client id.
		/// </summary>
		[DllImport(Driver)]
		public static extern short RP1210_SendCommand(short command, short clientId, byte[] data, short size);
	}

	/// <summary>
	/// The RP1210 functions of the USB-Link3 driver
	/// </summary>
	public static class Rp1210ApiUsbl3
	{
		const string Driver = "CULN3R32.dll";

		[DllImport(Driver, CharSet = CharSet.Ansi)]
		public static extern short RP1210_ClientConnect(int hwnd, short deviceId, string protocol, int tx, int rx, short packetize);

		[DllImport(Driver)]
		public static extern short RP1210_ClientDisconnect(short clientId);

		[DllImport(Driver)]
		public static extern short RP1210_SendMessage(short clientId, byte[] message, short size, short notify, short block);

		[DllImport(Driver)]
		public static extern short RP1210_ReadMessage(short clientId, byte[] message, short size, short block);

		[DllImport(Driver)]
		public static extern short RP1210_GetHardwareStatus(short clientId, byte[] info, short size, short block);

		[DllImport(Driver)]
		public static extern short RP1210_SendCommand(short command, short clientId, byte[] data, short size);
	}
}
