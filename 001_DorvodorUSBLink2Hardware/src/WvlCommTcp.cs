using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO.Ports;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// Class providing the ability to send and receive to and from the USB-Link2 using TCP
	/// </summary>
	public class WvlCommTcp : IWvlComm
	{
		#region Constants

		/// <summary>
		/// Default USB-Link2 reply port
		/// </summary>
		const int PORT = 1717;

		/// <summary>
		/// Default receive timeout value (1 second)
		/// </summary>
		const int RX_TIMEOUT = 1000;

		/// <summary>
		/// Default transmit timeout value (1 second)
		/// </summary>
		const int TX_TIMEOUT = 1000;

		/// <summary>
		/// Connect timeout value (100 ms)
		/// </summary>
		const int CONNECT_TIMEOUT = 100;
		#endregion

		#region Variables

		/// <summary>
		/// The IP address of the WVL
		/// </summary>
		string ipAddress;

		/// <summary>
		/// The network socket to communicate on
		/// </summary>
		Socket socket = null;

		/// <summary>
		/// The timeouts given to the socket when Connect creates it
		/// </summary>
		int rx = RX_TIMEOUT, tx = TX_TIMEOUT;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates an instance of a WVL network reply class
		/// </summary>
		/// <param name="ipAddress">The IP address of the WVL</param>
		public WvlCommTcp(string ipAddress)
		{
			this.ipAddress = ipAddress;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Converts a byte array into a hex string
		/// </summary>
		/// <param name="buffer">The byte array containing the data to be converted</param>
		/// <param name="length">The length of the data in the buffer</param>
		/// <returns></returns>
		static string GetHexBufferString(byte[] buffer, int length)
		{
			StringBuilder sb = new StringBuilder();
			if (buffer != null)
			{
				for (int i = 0; i < length; i++)
				{
					sb.Append("0x" + buffer[i].ToString("X2") + " ");
				}
			}
			return sb.ToString().Trim();
		}
		#endregion

		#region IWvlComm Members

		/// <summary>
		/// Returns whether the TCP socket is connected
		/// (Used internally)
		/// </summary>
		public bool Connected
		{
			// Socket.Connected reflects the state after the last operation, so this can stay true
			// after the peer has gone away.
			get
			{
				return (socket == null) ? false : socket.Connected;
			}
		}

		/// <summary>
		/// Gets or sets the receive timeout in milliseconds
		/// </summary>
		public int ReceiveTimeout
		{
			get
			{
				// Kept while no socket exists, that is, before Connect or after Disconnect or a
				// timed-out connect, and given to the socket Connect creates.
				return this.rx;
			}

			set
			{
				this.rx = value;
				if (socket != null)
					socket.ReceiveTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets the transmit timeout in milliseconds
		/// </summary>
		public int SendTimeout
		{
			get
			{
				return this.tx;
			}

			set
			{
				this.tx = value;
				if (socket != null)
					socket.SendTimeout = value;
			}
		}

		/// <summary>
		/// Gets the maximum packet length for one packet (1408 bytes)
		/// </summary>
		public int OptimumPacketLength 
		{ 
			get 
			{ 
				return 1408;	// Allow for higher speed firmware but ISTs only send 1408 bytes in a frame  
			} 
		}

		/// <summary>
		/// Connect to the WVL (TCP requires a connection)
		/// </summary>
		public void Connect()
		{
			try
			{
				// Socket options are set only when a new socket is created; an existing socket
				// keeps the timeouts set through the properties.
				if (socket == null)
				{
					// Create connection
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					socket.ReceiveTimeout = this.rx;
					socket.SendTimeout = this.tx;
				}

				if (socket.Connected == false)
				{
					IPAddress ip = IPAddress.None;
					// When the address does not parse, Connect returns without trying and without
					// reporting an error.
					if (IPAddress.TryParse(ipAddress, out ip))
					{
						EndPoint endpt = new IPEndPoint(ip, PORT);

						// Connect
						IAsyncResult ar = socket.BeginConnect(endpt, null, null);

						// wait for connection attempt or timout
						if (ar.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT, false))
						{
							// Finish the async connection
							socket.EndConnect(ar);
						}
						else
						{
							// Connection attempt timed out
							socket.Close();
							// Dropping the socket after a timeout lets the next Connect start with
							// a fresh one.
							socket = null;
						}
					}
				}
			}
			catch (SocketException)
			{
				// A refused or failed connect leaves a socket that cannot connect again
				Disconnect();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Disconnect from the WVL (TCP only)
		/// </summary>
		public void Disconnect()
		{
			Disconnect(true);
		}

		/// <summary>
		/// Disconnect from the WVL (TCP only)
		/// </summary>
		/// <param name="reuseSocket">Flag indicating whether to reopen the socket at the next connection</param>
		public void Disconnect(bool reuseSocket)
		{
			if (socket != null)
			{
				if (socket.Connected)
				{
					// Shutdown and Disconnect run only on a connected socket; Close always runs
					// and the field is cleared so Connect can rebuild it.
					try
					{
						socket.Shutdown(SocketShutdown.Both);
						socket.Disconnect(reuseSocket);
					}
					catch (SocketException)
					{
						// The peer reset the connection; the socket is still closed below
					}
				}
				socket.Close();
				socket = null;
			}
		}

		/// <summary>
		/// Transmits a byte buffer to the WVL
		/// </summary>
		/// <param name="buffer">The output buffer containing the data to send</param>
		/// <param name="offset">The offset within the buffer of the data to be sent</param>
		/// <param name="length">The number of bytes to send</param>
		/// <returns>The number of bytes sent</returns>
		public int Send(byte[] buffer, int offset, int length)
		{
			int txlen = 0;
			try
			{
				// Send the data
				txlen = socket.Send(buffer, offset, length, SocketFlags.None);
			}
			catch (Exception)
			{
				// Exception sending packet
			}
			// Any failure is swallowed and reported as 0 bytes sent, the same result as a send of
			// nothing.
			return txlen;
		}

		/// <summary>
		/// Receives a buffer from the WVL
		/// </summary>
		/// <param name="buffer">Location to store the received data</param>
		/// <param name="offset">Index to place intot the buffer to start placing the receive data</param>
		/// <param name="length">Number of bytes to receive from the WVL</param>
		/// <returns>Number of bytes received including the success byte</returns>
		public int Receive(byte[] buffer, int offset, int length)
		{
			int rxlen = 0;

			try
			{
				// Receive bytes
				rxlen = socket.Receive(buffer, offset, length, SocketFlags.None);
			}
			catch (Exception)
			{
			}

			// 0 means an exception, a timeout, or an orderly close by the peer; callers cannot
			// tell these apart.
			return rxlen;
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Disposes of the resources used by this instance
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~WvlCommTcp()
		{
			Dispose(false);
		}
		#endregion
	}
}
