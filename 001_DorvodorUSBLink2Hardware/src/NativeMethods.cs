/*
 * Declares the KERNEL32 calls that read and write INI-file values, marshalling strings as ANSI.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// The INI file functions of KERNEL32
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// Writes at most uiBuffSize characters into strValue and returns how many were copied;
		/// strDefaultVal is copied when the key is absent.
		/// </summary>
		[DllImport("KERNEL32", CharSet = CharSet.Ansi)]
		internal static extern uint GetPrivateProfileString(string strSection, string strKey, string strDefaultVal, StringBuilder strValue, uint uiBuffSize, string strFileName);

		[DllImport("KERNEL32", CharSet = CharSet.Ansi)]
		internal static extern bool WritePrivateProfileString(string strSection, string strKey, string strValue, string strFileName);
	}
}
