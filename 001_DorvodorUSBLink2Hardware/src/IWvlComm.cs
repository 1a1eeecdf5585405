using System;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// A link to the USB-Link2 that sends and receives buffers (TCP: WvlCommTcp, USB: WvlCommUsb)
	/// </summary>
	public interface IWvlComm : IDisposable
	{
		bool Connected { get; }

		int ReceiveTimeout { get; set; }

		int SendTimeout { get; set; }

		int OptimumPacketLength { get; }

		void Connect();

		void Disconnect();

		void Disconnect(bool reuseSocket);

		int Send(byte[] buffer, int offset, int length);

		int Receive(byte[] buffer, int offset, int length);
	}
}
