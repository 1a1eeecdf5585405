namespace Dorvodor.Rp1210Api
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using Dorvodor.Rp1210Api.Ioctl;

    /// <summary>
    /// One vendor's RP1210 driver, loaded at run time as an RP1210 client does (LoadLibrary, then
    /// GetProcAddress for each function); each method calls the driver's RP1210 function. Client
    /// ids 0 to 127 are valid, 128 and up are error codes that GetErrorMsg explains.
    /// </summary>
    public class Implementation : IDisposable
    {
        // RP1210_Ioctl ids: GET_CONFIG, and the adapter's bus statistics read and clear.
        private const int IoctlGetConfig = 0x01;
        private const int IoctlGetBusStats = 0x8001;
        private const int IoctlClearBusStats = 0x8002;

        private readonly ClientConnectFunction clientConnect;
        private readonly ClientDisconnectFunction clientDisconnect;
        private readonly GetErrorMsgFunction getErrorMsg;
        private readonly GetHardwareStatusFunction getHardwareStatus;
        private readonly SendCommandFunction sendCommand;
        private readonly SendMessageFunction sendMessage;
        private readonly ReadMessageFunction readMessage;
        private readonly IoctlFunction ioctl;
        private IntPtr module;

        public Implementation(string dllFilename)
        {
            this.module = NativeMethods.LoadLibrary(dllFilename);
            if (this.module == IntPtr.Zero)
            {
                throw new DllNotFoundException(dllFilename);
            }

            this.clientConnect = this.Function<ClientConnectFunction>("RP1210_ClientConnect");
            this.clientDisconnect = this.Function<ClientDisconnectFunction>("RP1210_ClientDisconnect");
            this.getErrorMsg = this.Function<GetErrorMsgFunction>("RP1210_GetErrorMsg");
            this.getHardwareStatus = this.Function<GetHardwareStatusFunction>("RP1210_GetHardwareStatus");
            this.sendCommand = this.Function<SendCommandFunction>("RP1210_SendCommand");
            this.sendMessage = this.Function<SendMessageFunction>("RP1210_SendMessage");
            this.readMessage = this.Function<ReadMessageFunction>("RP1210_ReadMessage");
            this.ioctl = this.Function<IoctlFunction>("RP1210_Ioctl");
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate short ClientConnectFunction(IntPtr hwnd, short deviceId, string protocol, int txBufferSize, int rxBufferSize, short appPacketizing);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short ClientDisconnectFunction(short clientId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate short GetErrorMsgFunction(short errorCode, StringBuilder text);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short GetHardwareStatusFunction(short clientId, [In, Out] byte[] info, short infoSize, short blockOnRequest);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short SendCommandFunction(short commandNumber, short clientId, [In, Out] byte[] command, short commandSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short SendMessageFunction(short clientId, byte[] message, short messageSize, short notifyStatusOnTx, short blockOnSend);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short ReadMessageFunction(short clientId, [In, Out] byte[] message, short bufferSize, short blockOnRead);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short IoctlFunction(short clientId, int ioctlId, ref ConfigList input, IntPtr output);

        public short ClientConnect(IntPtr hwnd, short deviceId, string protocol, int txBufferSize, int rxBufferSize, short appPacketizing)
        {
            return this.clientConnect(hwnd, deviceId, protocol, txBufferSize, rxBufferSize, appPacketizing);
        }

        public short ClientDisconnect(short clientId)
        {
            return this.clientDisconnect(clientId);
        }

        /// <summary>
        /// Writes the driver's text for the error code into text, which needs room for 80 characters.
        /// </summary>
        public short GetErrorMsg(short errorCode, StringBuilder text)
        {
            return this.getErrorMsg(errorCode, text);
        }

        public short GetHardwareStatus(short clientId, byte[] info, short blockOnRequest)
        {
            return this.getHardwareStatus(clientId, info, (short)info.Length, blockOnRequest);
        }

        /// <summary>
        /// The buffer carries the command's data and comes back with the driver's answer.
        /// </summary>
        public short SendCommand(short commandNumber, short clientId, byte[] buffer)
        {
            return this.sendCommand(commandNumber, clientId, buffer, (short)buffer.Length);
        }

        public short SendMessage(short clientId, byte[] message, short notifyStatusOnTx, short blockOnSend)
        {
            return this.sendMessage(clientId, message, (short)message.Length, notifyStatusOnTx, blockOnSend);
        }

        /// <summary>
        /// Returns the length of the message read into buffer, 0 when there is none, or a negated
        /// error code.
        /// </summary>
        public short ReadMessage(short clientId, ref byte[] buffer, short blockOnRead)
        {
            return this.readMessage(clientId, buffer, (short)buffer.Length, blockOnRead);
        }

        /// <summary>
        /// RP1210_Ioctl GET_CONFIG: fills the Value of each item from its Parameter.
        /// </summary>
        public short GetConfigs(short clientId, ConfigItem[] configItems)
        {
            return this.Ioctl(clientId, IoctlGetConfig, configItems);
        }

        /// <summary>
        /// Fills the Value of each item with the bus statistic that its Parameter names (BusStatsParamId).
        /// </summary>
        public short GetBusStats(short clientId, ConfigItem[] configItems)
        {
            return this.Ioctl(clientId, IoctlGetBusStats, configItems);
        }

        /// <summary>
        /// Zeroes the bus statistics that the items' Parameters name.
        /// </summary>
        public short ClearBusStats(short clientId, ConfigItem[] configItems)
        {
            return this.Ioctl(clientId, IoctlClearBusStats, configItems);
        }

        public void Dispose()
        {
            if (this.module != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(this.module);
                this.module = IntPtr.Zero;
            }
        }

        private T Function<T>(string name)
            where T : class
        {
            IntPtr address = NativeMethods.GetProcAddress(this.module, name);
            if (address == IntPtr.Zero)
            {
                this.Dispose();
                throw new EntryPointNotFoundException(name);
            }

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// Hands the items to the driver in place, as RP1210's SCONFIG_LIST (count, then a pointer to
        /// the Parameter/Value pairs).
        /// </summary>
        private short Ioctl(short clientId, int ioctlId, ConfigItem[] configItems)
        {
            GCHandle items = GCHandle.Alloc(configItems, GCHandleType.Pinned);
            try
            {
                ConfigList list = new ConfigList { NumOfParams = (uint)configItems.Length, ConfigPtr = items.AddrOfPinnedObject() };
                return this.ioctl(clientId, ioctlId, ref list, IntPtr.Zero);
            }
            finally
            {
                items.Free();
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ConfigList
        {
            public uint NumOfParams;
            public IntPtr ConfigPtr;
        }
    }
}
