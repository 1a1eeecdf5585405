using J1939DatalinkDiagnosticTool.Entities;
using Dorvodor.Rp1210Api;
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Services
{
  /// <summary>
  /// Provide wrapper methods for communicating over the J1939 link
  /// </summary>
  public interface IRp1210Service
  {
    /// <summary>
    /// Adapter access through the RP1210 API. Most calls take the client id returned by Connect and
    /// return a status code, and LastError holds the text of the most recent failure.
    /// </summary>
    Implementation Implementation { get; }
    event ConnectVehicleEventHandler ConnectVehicleStateChanged;
    IVendorInfo[] ReadAllVendorInfo();
    bool GetVciStatus(IVendorInfo vendorInfo, IDeviceInfo deviceInfo);
    CableIdentification GetCableId(IVendorInfo vendorInfo, IDeviceInfo deviceInfo);
    /// <summary>
    /// Returns the client id that the other calls need.
    /// </summary>
    Int16 Connect(IVendorInfo vendorInfo, IDeviceInfo deviceInfo, UInt32 channel);
    Int16 Disconnect(Int16 clientId);
    /// <summary>
    /// Reads the latest messages set on the RTDT
    /// </summary>
    /// <returns>A list of all messages the passes the filter logic</returns>
    List<Byte> ReadMessages(Int16 clientId);
    /// <summary>
    /// Results are written into the passed config items.
    /// </summary>
    Int16 GetBusStats(Int16 clientId, ConfigItem[] configItems);
    /// <summary>
    /// Statistics are cleared before they are requested, so the counts that follow start from zero.
    /// </summary>
    Int16 ClearBusStats(Int16 clientId, ConfigItem[] configItems);
    /// <summary>
    /// Sends a device command by number with its raw data bytes.
    /// </summary>
    Int16 SendCommand(Int16 clientId, Int16 commandNumber, List<Byte> commandData);
    string GetBaudRate(Int16 clientId);
    /// <summary>
    /// Get the battery voltage of the current connected device.
    /// </summary>
    /// <returns>Battery voltage; if -1, access is not possible</returns>
    Int32 GetVbatt(Int16 clientId);
    /// <summary>
    /// Sends a raw message as a byte list.
    /// </summary>
    Int16 SendMessage(Int16 clientId, List<byte> message);

    IDeviceInfo SelectedDevice { get; }
    uint ConnectedChannel { get; }
    string LastError { get; }
    bool IsConnected { get; }
  }
}
