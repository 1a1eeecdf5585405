/*
 * Contract for managing the link to a vehicle interface. Callers set the selected vendor, device
 * and channel and call BeginConnect or BeginDisconnect, following progress through the state,
 * connection type and baud rate change events.
 */
using J1939DatalinkDiagnosticTool.Entities;
using Dorvodor.Rp1210Api;
using System;

namespace J1939DatalinkDiagnosticTool.Services
{
  public interface IConnectionService
  {
    event ConnectVehicleEventHandler ConnectVehicleStateChanged;
    event ConnectionTypeEventHandler ConnectionTypeChanged;
    event ConnectionBaudRateChangedHandler ConnectionBaudRateChanged;
    ConnectionType ConnectionType { get; }

    IVendorInfo SelectedVendor { get; set; }

    IDeviceInfo SelectedDevice { get; set; }

    uint SelectedChannel { get; set; }
    ConnectionStatus ConnectionStatus { get; }

    String ConnectionBaudRate { get; }

    void BeginConnect();

    void BeginDisconnect();

    void UpdateBaudRate();
  }
}
