/*
 * Backs the settings view: picks an adapter vendor, device and channel and sets the recordings
 * folder. Vendors come from the adapter service and are filtered to a fixed list of base names.
 * The saved vendor, device and channel are then restored from application settings. Choosing a
 * device starts a worker thread that queries the cable ID and rebuilds Channels through the UI
 * dispatcher. A complete channel selection and any folder change are written back to application
 * settings at once.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Services;
using Dorvodor.Rp1210Api;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        public RelayCommand<string> BrowseRelayCommand
        {
            get
            {
                return browseCommand ?? (browseCommand = new RelayCommand<string>(OnBrowseDirectory));
            }
        }

        public ICommand ViewActivatedCommand
        {
            get
            {
                return viewActivatedCommand ?? (viewActivatedCommand = new RelayCommand(OnViewActivated));
            }
        }

        public ICommand ViewDeactivatedCommand
        {
            get
            {
                return viewDeactivatedCommand ?? (viewDeactivatedCommand = new RelayCommand(OnViewDeactivated));
            }
        }

        public ICommand ViewClosingCommand
        {
            get
            {
                return viewClosingCommand ?? (viewClosingCommand = new RelayCommand<CancelEventArgs>(OnViewClosingCommand));
            }
        }

        /// <summary>
        /// Replaced whenever SelectedVendor changes; null when no vendor is selected.
        /// </summary>
        public IList<IDeviceInfo> Devices { get; private set; }

        public IList<IVendorInfo> Vendors { get; private set; }

        /// <summary>
        /// Holds 1-based channel numbers; created on the first device selection and rebuilt from
        /// the cable query.
        /// </summary>
        public ObservableCollection<uint?> Channels { get; private set; }

        public string CableIdStatus
        {
            get
            {
                return cableIdStatus;
            }

            private set
            {
                Set(ref cableIdStatus, value);
            }
        }

        /// <summary>
        /// Setting a new non-empty path creates the folder if it is missing and saves it to
        /// settings; null or empty values are ignored.
        /// </summary>
        public string RecordingsLocation
        {
            get
            {
                return recordingsLocation;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                // Set returns false for an unchanged value, so reassigning the same path neither
                // creates a folder nor saves.
                if (Set(ref recordingsLocation, value))
                {
                    if (!System.IO.Directory.Exists(value))
                    {
                        System.IO.Directory.CreateDirectory(value);
                    }
                    J1939DatalinkDiagnosticTool.Properties.Settings.Default.RecordingsLocation = value;
                    J1939DatalinkDiagnosticTool.Properties.Settings.Default.Save();
                }
            }
        }

        public IVendorInfo SelectedVendor
        {
            get
            {
                return selectedVendor;
            }
            set
            {
                if (Set(ref selectedVendor, value))
                {
                    Devices = selectedVendor?.Devices;
                    RaisePropertyChanged(() => Devices);
                }
            }
        }

        public bool IsChannelSelected
        {
            get
            {
                return SelectedChannel != null;
            }
        }

        /// <summary>
        /// A change resets the channel and clears the channel list before the cable query refills
        /// it.
        /// </summary>
        public IDeviceInfo SelectedDevice
        {
            get
            {
                return selectedDevice;
            }
            set
            {
                if (Set(ref selectedDevice, value))
                {
                    if (Channels == null)
                    {
                        Channels = new ObservableCollection<uint?>();
                    }

                    // Setting the channel to null does not store settings, because SelectedChannel
                    // persists only non-null values.
                    SelectedChannel = null;
                    Channels.Clear();
                    RaisePropertyChanged(() => Channels);

                    if (value != null)
                    {
                        GetCableIdAndChannels(value);
                    }
                }
            }
        }

        /// <summary>
        /// The order here decides the order of Vendors; names are matched exactly and
        /// case-sensitively in LoadVendors.
        /// </summary>
        private readonly string[] vendorBaseNames = { @"CIL7R32", @"NULN3R32", @"NULN2R32", @"CULN3R32" };

        private readonly IRp1210Service rp1210Service;
        private IVendorInfo selectedVendor;
        private IDeviceInfo selectedDevice;
        private ICommand viewActivatedCommand;
        private ICommand viewDeactivatedCommand;
        private ICommand viewClosingCommand;
        private uint? selectedChannel;
        /// <summary>
        /// Shown until GetCableIdAndChannels replaces it with the querying text and then the query
        /// result.
        /// </summary>
        private string cableIdStatus = Strings.STR_UNKNOWN;
        public const Int32 CanBusSampleRateMs = 200;
        public const Int32 GraphWindowLengthMs = 10000;
        public const Double MessageTimeOutLengthInMs = 1000;
        private RelayCommand<string> browseCommand;
        private string recordingsLocation;

        /// <summary>
        /// Initializes a new instance of the SettingsViewModel class.
        /// </summary>
        public SettingsViewModel(IRp1210Service rp1210Service)
        {
            // The call order matters: Vendors must exist before LoadVendors fills it, and
            // LoadSelectedAdapter searches that filled list.
            this.rp1210Service = rp1210Service;

            Vendors = new List<IVendorInfo>();

            LoadVendors();

            LoadSelectedAdapter();

            // Assigning RecordingsLocation here also creates the folder and saves settings when
            // needed.
            LoadFilePaths();
        }

        public uint? SelectedChannel
        {
            get
            {
                return selectedChannel;
            }
            set
            {
                if (Set(ref selectedChannel, value))
                {
                    if (value != null)
                    {
                        // Every non-null channel change writes the full adapter selection, which
                        // needs SelectedVendor and SelectedDevice to be set.
                        StoreSelectedAdapter();
                    }
                }
            }
        }

        public bool IsDeviceSelectionComplete
        {
            get
            {
                // True only when vendor, device and channel are all set.
                return SelectedDevice != null && SelectedVendor != null && SelectedChannel != null;
            }
        }

        private void LoadVendors()
        {
            var vendorInfoList = rp1210Service.ReadAllVendorInfo();
            Vendors.Clear();
            foreach (var vendorName in vendorBaseNames)
            {
                // Only the first matching vendor per base name is taken; if two of the four names
                // are found, Vendors holds just those two.
                var validVendor = vendorInfoList.FirstOrDefault(vend => vend.BaseName == vendorName);
                if (validVendor == null)
                {
                    continue;
                }
                Vendors.Add(validVendor);
            }

            RaisePropertyChanged(() => Vendors);
        }

        private void LoadSelectedAdapter()
        {
            var implementation = J1939DatalinkDiagnosticTool.Properties.Settings.Default.Implementation;
            foreach (var vendor in Vendors)
            {
                // The saved implementation is matched to a vendor base name ignoring case; the
                // first match is selected and the search stops.
                if (string.Compare(implementation, vendor.BaseName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    SelectedVendor = vendor;
                    foreach (var protocol in vendor.Protocols)
                    {
                        // The device is matched by ConnectID against the saved DeviceId; if the
                        // vendor has no protocols or no device matches, only the vendor is
                        // restored.
                        var device = vendor.Devices.FirstOrDefault(d =>
                            d.ConnectID == Properties.Settings.Default.DeviceId);
                        if (device == null)
                        {
                            continue;
                        }
                        SelectedDevice = device;
                        // The saved channel is set right after the device, before the cable query
                        // thread has refilled Channels, and this also re-stores the adapter
                        // settings.
                        SelectedChannel = Properties.Settings.Default.Channel;
                        break;
                    }

                    break;
                }
            }
        }

        private void GetCableIdAndChannels(IDeviceInfo device)
        {
            // Shows the in-progress text until the worker thread posts a result for this device.
            CableIdStatus = Strings.STR_AUTO_1;

            // Each device change starts a new thread so the adapter query does not block the UI.
            // The threads are not tracked or joined; a thread whose device is no longer selected
            // when its result reaches the UI thread drops that result.
            var worker = new Thread(GetCableId);
            worker.Start(device);
        }

        private void GetCableId(object deviceObject)
        {
            var device = deviceObject as IDeviceInfo;
            // Starts from the channel count of the first multi-channel protocol whose name
            // contains J1939 or CAN; the cable ID below may override it.
            var numberOfChannels = device?.MultiChannelProtocols
                .Where(protocol => protocol.Protocol.Contains(@"J1939") || protocol.Protocol.Contains(@"CAN"))
                .FirstOrDefault().NumberOfChannels;
            var cableId = rp1210Service.GetCableId(SelectedVendor, device);
            // A model number of 0 or UInt32.MaxValue is treated as no usable cable ID, so the
            // protocol-based channel count is kept.
            if (cableId.ModelNumber == UInt32.MaxValue || cableId.ModelNumber == 0)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => { if (device == selectedDevice) CableIdStatus = Strings.CableIdNotSupportedNotFound; });
            }
            else
            {
                var modelNumber = cableId.ModelNumber;
                // Shown as six upper-case hex digits, for example 0x1A2B becomes "001A2B".
                DispatcherHelper.CheckBeginInvokeOnUI(() => { if (device == selectedDevice) CableIdStatus = modelNumber.ToString(@"X6"); });

                // The highest supported CAN count wins: a cable reporting Can3 gets 3 channels
                // even if Can1 and Can2 are also set.
                if (cableId.SupportedProtocols.Can3)
                {
                    numberOfChannels = 3;
                }
                else if (cableId.SupportedProtocols.Can2)
                {
                    numberOfChannels = 2;
                }
                else if (cableId.SupportedProtocols.Can1)
                {
                    numberOfChannels = 1;
                }
            }

            // When the count already matches the list size, the list is left as it is.
            if (Channels != null && numberOfChannels == Channels.Count)
            {
                return;
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // A result for a device that is no longer selected is dropped, so a slow query
                // cannot overwrite a newer device's channels.
                if (device != selectedDevice)
                {
                    return;
                }

                Channels.Clear();
                // Channels are numbered from 1, so a count of 2 gives 1 and 2; a null count adds
                // none.
                for (uint i = 0; i < numberOfChannels; i++)
                {
                    Channels.Add(i + 1);
                }
            });

            RaisePropertyChanged(() => Channels);
        }

        private void LoadFilePaths()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.RecordingsLocation))
            {
                // With no saved folder, the default is a Recordings folder under the user's
                // roaming application data folder, which the setter creates and saves.
                RecordingsLocation = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"J1939DatalinkDiagnosticTool\Recordings");
            }
            else
            {
                RecordingsLocation = Properties.Settings.Default.RecordingsLocation;
            }
        }

        private void OnBrowseDirectory(string callingButton)
        {
            var fbd = new FolderBrowserDialog();
            if (fbd.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            //Recordings directory
            if (callingButton == @"Recordings")
            {
                // Only the Recordings button changes a path; a cancelled dialog or another
                // argument changes nothing.
                RecordingsLocation = fbd.SelectedPath;
            }
        }

        private void StoreSelectedAdapter()
        {
            // Writes vendor base name, DLL file name, device ID and channel together and saves
            // them, so they are restored as one set by LoadSelectedAdapter.
            Properties.Settings.Default.Implementation = SelectedVendor.BaseName;
            Properties.Settings.Default.Vendor = SelectedVendor.DllFilename;
            Properties.Settings.Default.DeviceId = SelectedDevice.ConnectID;
            Properties.Settings.Default.Channel = SelectedChannel.Value;
            Properties.Settings.Default.Save();
        }

        private bool IsRp1210ImplementationInstalledAndValid()
        {
            var impl = Properties.Settings.Default.Implementation;
            if (string.IsNullOrEmpty(impl))
            {
                return false;
            }
            foreach (var protocol in SelectedVendor.Protocols)
            {
                if (!protocol.Devices.Contains(SelectedDevice.ConnectID))
                {
                    continue;
                }

                var connectString = protocol.ConnectString;
                break;
            }

            // The result depends only on whether a freshly read vendor has a base name equal to
            // the saved implementation, ignoring case.
            var vendors = rp1210Service.ReadAllVendorInfo();
            foreach (var vendor in vendors)
            {
                if (string.Compare(vendor.BaseName, impl, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        #region UI Event Callbacks

        private void OnViewActivated()
        {
            // Entering settings tells other views to leave playback mode.
            Messenger.Default.Send(new NotificationMessage(NotificationTokens.LeavePlaybackMode));
            //if the vendor list gets cleared lets repopulate it
            if ((Vendors == null) || (Vendors.Count == 0))
            {
                // Vendors are reloaded and the saved adapter restored only when the list is empty,
                // so an existing selection is kept on later activations.
                LoadVendors();

                LoadSelectedAdapter();
            }
            StartCableIdThread();
        }

        private void StartCableIdThread()
        {
        }

        private void OnViewDeactivated()
        {
            StopCableIdThread();
        }

        private void OnViewClosingCommand(CancelEventArgs eventArgs)
        {
            StopCableIdThread();
        }

        private void StopCableIdThread()
        {
        }

        #endregion UI Event Callbacks
    }
}
