/*
 * Tracks devices found over UDP beacons and over USB in two dictionaries keyed by serial number,
 * one for USBLink2 devices and one for USBLink3 devices. It raises added, removed and changed
 * events on the owner control's thread. Every discovery path (a beacon, a USB attach or a settings
 * broadcast) first calls GetWvlConfiguration, which opens a client session and reads the device's
 * settings step by step; only then is the entry added or updated. Each family also keeps a
 * selected device, stored as IP and serial number in its own INI file and restored at
 * construction. Start and Stop pass through to both listeners, and Dispose disposes them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows.Forms;
using Dorvodor.Base;


namespace Dorvodor.USBLink2.Hardware
{
    public class USBLink2Manager : IDisposable
    {
        #region Constants
        /// <summary>
        /// Capacity given to every StringBuilder that receives an INI value, so values longer than
        /// this are cut short by GetPrivateProfileString.
        /// </summary>
        const int maxIniValueLength = 255;
        #endregion

        #region Private Variables
        /// <summary>
        /// Static flags set by CheckLegacyDriversInstalled; they are only ever set to true, so a
        /// later call cannot clear a flag that an earlier call set.
        /// </summary>
        static bool usblink2_drivers_installed = false;
        static bool inline7_drivers_installed = false;
        static bool edl3_drivers_installed = false;

        /// <summary>
        /// Set once by the static constructor to ConnectUtility.ini in the INLINE7 data folder; it
        /// also holds the DISPLAY/LOADLIBRARY flag.
        /// </summary>
        public static string Wvl2ExplorerIni;           // The name of the connection settings file
        /// <summary>
        /// Same file name as Wvl2ExplorerIni but in the USB-Link 3 data folder, so each family
        /// keeps its own SELECTED section.
        /// </summary>
        public static string Usbl3ExplorerIni;          // The name of the connection settings file
        /// <summary>
        /// Resolved next to the running executable and read only by
        /// GetInfrastructureConfigurationFromXML.
        /// </summary>
        public static string InfrastructureConfigFile;  //The name of the Infrastructure mode config file

        /// <summary>
        /// Set while exactly one USBLink2 device is attached over USB; null otherwise, and the
        /// attach handler uses null to tell that no USB device has been handled yet.
        /// </summary>
        USBLink2Info usbWvl;               // Details of the USB-Link 2/3 connected by USB
        /// <summary>
        /// Restored from the INI at construction and never null after that; AddUSBLink2 and
        /// UpdateWvl compare incoming serial numbers against it.
        /// </summary>
        USBLink2Info selectedWvl;          // Details of selected USB-Link 2

        /// <summary>
        /// Used as its own lock object; the key is the trimmed serial number when an entry is
        /// added.
        /// </summary>
        Dictionary<string, USBLink2Info> usblink2s;   // USB-Link 2/3 details

        /// <summary>
        /// USB counterpart of usbWvl for the USBLink3 family; null whenever no single USBLink3
        /// device is attached.
        /// </summary>
        USBLink2Info usblink3;              // Details of the USB-Link 3 connected by USB
        USBLink2Info selectedUsbl3;         // Details of selected USB-Link 3
        /// <summary>
        /// Used as its own lock object in the same way as usblink2s.
        /// </summary>
        Dictionary<string, USBLink2Info> usblink3s;  // USB-Link 3 details

        /// <summary>
        /// Raises beacon and timeout events, which lead into wvlListenerUdp_Usblink2BeaconReceived
        /// and wvlListenerUdp_WvlTimedOut.
        /// </summary>
        WvlListenerUdp wvlListenerUdp;     // Wireless discovery
        /// <summary>
        /// Raises attach, detach and settings-broadcast events for both families; its
        /// StartBroadcastListener flag is switched off and on around configuration reads.
        /// </summary>
        WvlListenerUsb wvlListenerUsb;     // USB discovery

        /// <summary>
        /// Listener callbacks may arrive on other threads, so the add, remove and change paths test
        /// InvokeRequired on this control and post events with BeginInvoke.
        /// </summary>
        System.Windows.Forms.Control owner;  // Used for managing invoking back on the GUI thread

#endregion

        #region DLLImport Calls
        /// <summary>
        /// Declared here and used only by CheckLegacyDriversInstalled; the other INI reads go
        /// through NativeMethods.
        /// </summary>
        [DllImport("KERNEL32", CharSet = CharSet.Ansi)]
        static extern uint GetPrivateProfileString(string strSection, string strKey, string strDefaultVal, StringBuilder strValue, uint uiBuffSize, string strFileName);
        #endregion

        #region Global Event Handlers

        /// <summary>
        /// The six add, remove and change events all receive the shared USBLink2Info instance held
        /// in the dictionary or in the USB fields, not a copy.
        /// </summary>
        public event Usblink2EventHandler USBLink2Added;
        public event Usblink2EventHandler USBLink2Removed;
        public event Usblink2EventHandler USBLink2Changed;

        public event Usblink2EventHandler USBLink3Added;
        public event Usblink2EventHandler USBLink3Removed;
        public event Usblink2EventHandler USBLink3Changed;


        /// <summary>
        /// Raised only from the SelectedUsblink2 and SelectedUsblink3 setters, not when AddUSBLink2
        /// or AddUSBLink3 makes a device the selection.
        /// </summary>
        public event SelectedWvlChangedEventHandler SelectedUSBLink2Changed;
        public event SelectedWvlChangedEventHandler SelectedUSBLink3Changed;
        #endregion

        #region Private Functions

        /// <summary>
        /// Runs once, before the first use of the type. It must set the INI paths before any
        /// instance constructor calls ReadSelectedUSBLink2 or ReadSelectedUSBLink3, which read
        /// these files.
        /// </summary>
        static USBLink2Manager()
        {
            // The per-user local application data folder; both INI folders are built beneath it.
            String data_folder  = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Create folders if they don't exist, in case this runs before the installer does
            String inline7_folder = data_folder + "\\" + "Torlalor" + "\\" + "INLINE7";
            // Creating the folder up front lets WritePrivateProfileString create the INI file
            // later; the folder must already exist for that to work.
            if (!Directory.Exists(inline7_folder))
                Directory.CreateDirectory(inline7_folder);
            // Assigned after the folder exists, so the path always points into an existing
            // directory.
            Wvl2ExplorerIni = Path.Combine(inline7_folder, "ConnectUtility.ini");

            String usblink3_folder = data_folder + "\\" + "Torlalor" + "\\" + "USB-Link 3";
            if (!Directory.Exists(usblink3_folder))
                Directory.CreateDirectory(usblink3_folder);
            Usbl3ExplorerIni = Path.Combine(usblink3_folder, "ConnectUtility.ini");

            // Application.ExecutablePath is used, so the XML file must sit beside the running
            // program rather than in the data folders.
            InfrastructureConfigFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\InfrastructureConfig.xml";
        }



        #endregion
        /// <summary>
        /// Static lock, shared by every manager instance, so only one GetWvlConfiguration session
        /// runs at a time across the process.
        /// </summary>
        static object syncObj = new object();



        #region Public Properties
        /// <summary>
        /// Reflects only what CheckLegacyDriversInstalled found; it stays false until that method
        /// has run and found the driver name.
        /// </summary>
        public static bool UsbLink2DriversInstalled
        {
            get { return usblink2_drivers_installed; }
        }

        public static bool INLINE7DriversInstalled
        {
            get { return inline7_drivers_installed; }
        }

        public static bool Edl3DriversInstalled
        {
            get { return edl3_drivers_installed; }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// The owner control is mandatory because every event is raised through its
        /// InvokeRequired/BeginInvoke check.
        /// </summary>
        public USBLink2Manager(Control owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

            this.owner = owner;

            // Refreshes the static driver flags each time a manager is built.
            CheckLegacyDriversInstalled();

            

            // Both selections come back as non-null objects. If the INI has no SELECTED values,
            // their strings are empty, and AddUSBLink2/AddUSBLink3 then take the first device
            // found as the selection.
            selectedWvl = ReadSelectedUSBLink2();
            selectedUsbl3 = ReadSelectedUSBLink3();

            if (selectedUsbl3 != null)
            {
                // Must set IsUsblink3 if this is our only reading of the Selected Usblink3
                selectedUsbl3.IsUsblink3 = true;
            }

            // The dictionaries are created before the listener handlers are attached, because
            // every handler locks and reads them.
            usblink2s = new Dictionary<string, USBLink2Info>();
            usblink3s = new Dictionary<string, USBLink2Info>();

            // Each handler wired below runs on the listener's thread and relies on the
            // InvokeRequired checks to reach the GUI thread.
            wvlListenerUdp = new WvlListenerUdp();
            wvlListenerUdp.WvlBeaconReceived += new WvlBeaconReceivedEventHandler(wvlListenerUdp_Usblink2BeaconReceived);
            wvlListenerUdp.WvlTimedOut += new Usblink2EventHandler(wvlListenerUdp_WvlTimedOut);

            wvlListenerUsb = new WvlListenerUsb();
            wvlListenerUsb.DeviceAttached += new DeviceAttachedEventHandler(wvlListenerUsb_DeviceAttached);
            wvlListenerUsb.Usbl3DeviceAttached += new DeviceAttachedEventHandler(wvlListenerUsb_Usbl3DeviceAttached);
            wvlListenerUsb.DeviceDetached += new DeviceAttachedEventHandler(wvlListenerUsb_DeviceDetached);
            wvlListenerUsb.Usbl3DeviceDetached += new DeviceAttachedEventHandler(wvlListenerUsb_Usbl3DeviceDetached);
            wvlListenerUsb.SettingsChangeBroadcastReceived += new DeviceAttachedEventHandler(wvlListenerUsb_SettingsChanged);
            wvlListenerUsb.Usbl3SettingsChangeBroadcastReceived += new DeviceAttachedEventHandler(wvlListenerUsb_Usbl3SettingsChanged);
        }


        /// <summary>
        /// Setting a different device clears IsDefault on the previous one and writes the new IP
        /// and serial to the INI. It then marks the new device as default and raises
        /// SelectedUSBLink2Changed with both old and new.
        /// </summary>
        public USBLink2Info SelectedUsblink2
        {
            get
            {
                return selectedWvl;
            }
            set
            {
                // The comparison uses the != operator, so assigning the current selection again
                // writes nothing and raises no event.
                if (this.selectedWvl != value)
                {
                    USBLink2Info oldSelectedWvl = this.selectedWvl;
                    oldSelectedWvl.IsDefault = false;
                    // The INI write happens before the field changes, so the file already holds
                    // the new selection by the time listeners see the event.
                    WriteSelectedUSBLink2(value);

                    this.selectedWvl = value;
                    this.selectedWvl.IsDefault = true;

                    OnSelectedUsblink2Changed(new SelectedWvlChangedEventArgs(oldSelectedWvl, this.selectedWvl));
                }
            }
        }

        /// <summary>
        /// Same sequence as SelectedUsblink2, but it writes to the USBLink3 INI and raises
        /// SelectedUSBLink3Changed.
        /// </summary>
        public USBLink2Info SelectedUsblink3
        {
            get
            {
                return selectedUsbl3;
            }
            set
            {
                USBLink2Info oldSelectedWvl = this.selectedUsbl3;
                if (this.selectedUsbl3 != value)
                {
                    oldSelectedWvl.IsDefault = false;
                    WriteSelectedUSBLink3(value);

                    this.selectedUsbl3 = value;
                    this.selectedUsbl3.IsDefault = true;

                    OnSelectedUsblink3Changed(new SelectedWvlChangedEventArgs(oldSelectedWvl, this.selectedUsbl3));
                }
            }
        }

        /// <summary>
        /// Copies the values into a new array while holding the dictionary lock, so the caller can
        /// enumerate the result while listeners add or remove entries. The array is new, but its
        /// elements are the same USBLink2Info objects the manager keeps updating.
        /// </summary>
        public USBLink2Info[] GetDetectedUsblink2s()
        {
            List<USBLink2Info> detectedWvls = new List<USBLink2Info>();

            lock (this.usblink2s)
            {
                foreach (KeyValuePair<string, USBLink2Info> kvp in this.usblink2s)
                {
                    detectedWvls.Add(kvp.Value);
                }
            }

            return detectedWvls.ToArray();
        }

        /// <summary>
        /// USBLink3 counterpart of GetDetectedUsblink2s, with the same snapshot-under-lock
        /// behaviour.
        /// </summary>
        public USBLink2Info[] GetDetectedUsblink3s()
        {
            List<USBLink2Info> detectedWvls = new List<USBLink2Info>();

            lock (this.usblink3s)
            {
                foreach (KeyValuePair<string, USBLink2Info> kvp in this.usblink3s)
                {
                    detectedWvls.Add(kvp.Value);
                }
            }

            return detectedWvls.ToArray();
        }


        /// <summary>
        /// Starts the UDP listener first, then the USB listener.
        /// </summary>
        public void Start()
        {
            wvlListenerUdp.Start();
            wvlListenerUsb.Start();
        }


        public void Stop()
        {
            wvlListenerUdp.Stop();
            wvlListenerUsb.Stop(false);
        }


        /// <summary>
        /// Runs the same path as a beacon timeout. The device is removed only if the stored entry
        /// with that serial is currently marked Wireless, so a device attached over USB stays
        /// listed.
        /// </summary>
        public void ForceWirelessWvlTimeout(USBLink2Info usblink2Info)
        {
            if (usblink2Info == null)
            {
                throw new ArgumentNullException("usblink2Info");
            }

            wvlListenerUdp_WvlTimedOut(this, new Usblink2EventArgs(usblink2Info));
        }

        /// <summary>
        /// The caller's object is filled in place through ref. The method either returns true or
        /// throws: Load throws if the file is missing or malformed, and a bad KeyIndex throws from
        /// Convert.ToInt16.
        /// </summary>
        static public bool GetInfrastructureConfigurationFromXML(ref USBLink2Info usblink2Info)
        {
            XmlDocument loadedWvlInfo = new XmlDocument();
            // With a null resolver, no external DTDs or entities referenced by the file are
            // fetched while it loads.
            loadedWvlInfo.XmlResolver = null;
            loadedWvlInfo.Load(InfrastructureConfigFile);

            // These defaults apply to any element the file leaves out. The mode is always
            // Infrastructure, and a file with no elements gives automatic frequency, DHCP on and
            // security off.
            usblink2Info.OperatingMode = OperatingMode.Infrastructure;
            usblink2Info.Frequency = Frequency.Automatic;
            usblink2Info.DhcpEnabled = true;
            usblink2Info.NetworkAuthentication = Security.Disabled;
            // Static address values are kept in locals and copied only after the loop, once the
            // final DHCP setting is known, so element order in the file does not matter.
            string ipAddress = "";
            string subnetMask = "";
            string defaultGateway = "";

            // Only direct children of the root element are read. Names are matched
            // case-sensitively, and unknown elements are ignored.
            foreach (XmlNode node in loadedWvlInfo.DocumentElement.ChildNodes)
            {
                string parameter = node.Name;
                string val = node.InnerText;

                if (parameter == "NetworkName")
                {
                    usblink2Info.Ssid = val;
                }
                else if (parameter == "IPAddress")
                {
                    ipAddress = val;
                }
                else if (parameter == "SubnetMask")
                {
                    subnetMask = val;
                }
                else if (parameter == "DefaultGateway")
                {
                    defaultGateway = val;
                }
                else if (parameter == "DHCP")
                {
                    // Only a case-insensitive "false" turns DHCP off; any other text, including an
                    // empty element, leaves it on.
                    if (String.Compare("false", val, true) == 0)
                    {
                        usblink2Info.DhcpEnabled = false;
                    }
                    else
                    {
                        usblink2Info.DhcpEnabled = true;
                    }
                }
                else if (parameter == "Security")
                {
                    // Matching is case-insensitive, so "WPA" and "wpa" both select Security.Wpa;
                    // unrecognised text turns security off.
                    if (String.Compare("Wep", val, true) == 0)
                    {
                        usblink2Info.NetworkAuthentication = Security.Wep;
                    }
                    else if (String.Compare("Wpa", val, true) == 0)
                    {
                        usblink2Info.NetworkAuthentication = Security.Wpa;
                    }
                    else
                    {
                        usblink2Info.NetworkAuthentication = Security.Disabled;
                    }
                }
                else if (parameter == "KeyIndex")
                {
                    // An empty element throws FormatException, and a value outside the Int16 range
                    // (−32768 to 32767) throws OverflowException.
                    usblink2Info.NetworkKeyIndex = Convert.ToInt16(val);
                }
                else if (parameter == "Key")
                {
                    usblink2Info.NetworkKey = val;
                }
                else if (parameter == "Frequency")
                {
                    // The text must match the enum names GHz2_4 or GHz5_0, ignoring case; anything
                    // else falls back to Automatic.
                    if (String.Compare("GHz2_4", val, true) == 0)
                    {
                        usblink2Info.Frequency = Frequency.GHz2_4;
                    }
                    else if (String.Compare("GHz5_0", val, true) == 0)
                    {
                        usblink2Info.Frequency = Frequency.GHz5_0;
                    }
                    else
                    {
                        usblink2Info.Frequency = Frequency.Automatic;
                    }
                }
            }
            if (!usblink2Info.DhcpEnabled)
            {
                usblink2Info.IPAddress = ipAddress;
                usblink2Info.SubnetMask = subnetMask;
                usblink2Info.DefaultGateway = defaultGateway;
            }
            else
            {
                usblink2Info.IPAddress = "";
                usblink2Info.SubnetMask = "";
                usblink2Info.DefaultGateway = "";
            }
            
            return (true);
        }

        /// <summary>
        /// Opens a client on the device, starts a config session and reads the device type. It then
        /// runs numbered steps that fill usblink2Info in place. The result reflects only whether
        /// EndConfigSession succeeded, so true can come back with only some fields filled.
        /// </summary>
        static public bool GetWvlConfiguration(USBLink2Info usblink2Info)
        {
            // Steps are numbered 0–16. max_step is written into step to stop the loop, and steps
            // from 17 up have no case, so they also stop it.
            int step = 0;
            int max_step = 99;
            bool step_passed = false;
            bool retVal = false;
            OperatingMode opMode = OperatingMode.None;

            // Holding the static lock keeps two threads, for example a beacon handler and a USB
            // handler, from running sessions on devices at the same time.
            lock (syncObj)
            {
                USBLink2Client wvlClient = new USBLink2Client(usblink2Info);
                wvlClient.Connect();
                if (wvlClient.Connected)
                {
                    // Filled by StartConfigSession, but not read again in this method.
                    WvlServerMode usblink2ServerMode =
                        WvlServerMode.None;

                    if (
                        wvlClient.StartConfigSession(ref usblink2ServerMode))
                    {

                        // Every later step branches on DeviceType, so the loop runs only when the
                        // type has been read.
                        Usblink2DeviceType dt = Usblink2DeviceType.USB_Only;
                        if (wvlClient.GetUsblink2DeviceType(ref dt))
                        {
                            usblink2Info.DeviceType = dt;

                            // Both are cleared up front, so an address from a beacon or a name
                            // from an earlier read does not survive unless the matching step
                            // succeeds.
                            usblink2Info.IPAddress = string.Empty;
                            usblink2Info.Name = string.Empty;
                            // For USB-Link 2 step counter for all the stations parameters --- For USB-Link 3 only enough to get the info for EDL stations
                            for (step = 0; step < max_step; step++)
                            {

                                // Each case must set step_passed to true for the loop to go on to
                                // the next case. A case that leaves it false ends the loop after
                                // that case, and the device-specific cases use this on purpose to
                                // stop early.
                                switch (step)
                                {
                                    case 0:
                                        #region Serial Number
                                        {
                                            string serialNumber = null;
                                            if (wvlClient.GetSerialNumber(ref serialNumber))
                                            {
                                                // Trimmed, because serial numbers are compared and
                                                // used as dictionary keys in trimmed form.
                                                usblink2Info.SerialNumber = serialNumber.Trim();
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 1:
                                        #region Static For All Devices
                                        {
                                            // Node FW
                                            string nodeFwVersion = null;
                                            if (wvlClient.GetFirmwareVersion(ref nodeFwVersion))
                                            {
                                                usblink2Info.FirmwareVersion = nodeFwVersion;
                                                step_passed = true;
                                            }

                                            // Node Warranty
                                            string nodeWarrantyStart = null;
                                            double nodeFwValue = 0;

                                            // step_passed is true here only if the firmware
                                            // version was read; otherwise the warranty field is
                                            // left unchanged and the loop ends after this case.
                                            if (step_passed)
                                            {
                                                //the NumberFormatInfo to get invariant globalization
                                                System.Globalization.NumberFormatInfo currentProvider = new System.Globalization.NumberFormatInfo();
                                                currentProvider.NumberDecimalSeparator = ".";

                                                // AllowDecimalPoint accepts no sign, exponent or
                                                // group separators, so a version such as "1.2.3"
                                                // fails to parse, leaves nodeFwValue at 0 and takes
                                                // the Strings.NA branch.
                                                double.TryParse(nodeFwVersion, System.Globalization.NumberStyles.AllowDecimalPoint, currentProvider, out nodeFwValue);
                                                // Worked example: "0.016040" parses to 0.01604,
                                                // which is at least 0.016037, so the warranty date
                                                // is requested; "0.016" parses to 0.016, which is
                                                // below it, so NodeWarrantyStart becomes Strings.NA.
                                                if (nodeFwValue >= 0.016037)
                                                {
                                                    // The return value is not checked, so
                                                    // NodeWarrantyStart takes whatever the call leaves
                                                    // in the variable, which may be null.
                                                    wvlClient.GetWarrantyDate(ref nodeWarrantyStart);
                                                }
                                                else
                                                {
                                                    nodeWarrantyStart = Strings.NA;
                                                }
                                                usblink2Info.NodeWarrantyStart = nodeWarrantyStart;
                                            }

                                            // For EDL3 devices the station name is read here and
                                            // the loop stops after this case, so no cable ID,
                                            // wireless, MAC or network steps run for them.
                                            if (usblink2Info.DeviceType == Usblink2DeviceType.EDL3_USB_Only)
                                            {
                                                string stationName = null;
                                                if (wvlClient.GetStationName(ref stationName))
                                                {
                                                    usblink2Info.Name = stationName;
                                                }
                                                step_passed = false; // Skip to end once content is retrieved
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 2:
                                        #region Static For INLINE7/CIL Devices
                                        {
                                            //Cable ID
                                            CableIDInfo cableID = CableIDInfo.Model_Invalid;
                                            // The return value is ignored, so if the read fails,
                                            // cableID keeps Model_Invalid and that value is
                                            // formatted.
                                            wvlClient.GetCableID(ref cableID);
                                            // The X format on an enum prints its underlying value
                                            // in hexadecimal, padded to the width of the
                                            // underlying type. The member name follows in
                                            // brackets, for example "0000001A [SomeModel]" for an
                                            // int-based value of 26.
                                            usblink2Info.CableID = String.Format("{0:X} [{1:s}]", cableID, cableID.ToString());
                                            // Always passes, so every device type except CIL7 goes
                                            // on to the wireless step.
                                            step_passed = true;

                                            // CIL7 devices end the loop after this case, once the
                                            // station name is read.
                                            if (usblink2Info.DeviceType == Usblink2DeviceType.CIL7_USB_Only)
                                            {
                                                string stationName = null;
                                                if (wvlClient.GetStationName(ref stationName))
                                                {
                                                    usblink2Info.Name = stationName;
                                                }
                                                step_passed = false; // Skip to end once content is retrieved
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 3:
                                        #region USB-Link 2 Wireless Info
                                        {
                                            WirelessMode wirelessMode = WirelessMode.WirelessModeUnknown;
                                            if (wvlClient.GetWirelessMode(ref wirelessMode))
                                            {
                                                usblink2Info.WirelessMode = wirelessMode;
                                            }
                                        }

                                        // Passes whether or not the mode was read, so a device
                                        // that cannot report a wireless mode still goes on to the
                                        // MAC step.
                                        step_passed = true;
                                        #endregion USB-Link 2 Wireless Info
                                        break;

                                    case 4:
                                        #region MAC
                                        {
                                            string MacAddress = null;
                                            string BTMacAddress = null;

                                            // The two checks are separate if statements, not
                                            // else-if, so a USB_WiFiBt device passes both. Its
                                            // MacAddress first takes the Bluetooth MAC and is then
                                            // overwritten by the WiFi MAC, while BTMacAddress
                                            // keeps the Bluetooth one.
                                            if ( usblink2Info.DeviceType == Usblink2DeviceType.USB_Bluetooth || 
                                                 usblink2Info.DeviceType == Usblink2DeviceType.USB_WiFiBt    )
                                            {
                                                wvlClient.GetBluetoothMacAddress(ref BTMacAddress);
                                                //temporarily, until we can see WIFi macs for command and data, we will set the Bluetooth Mac here as the usblink2 MacAddress.
                                                //This also assumes that we can't use Bluetooth for command and WiFi for data.
                                                usblink2Info.MacAddress = BTMacAddress;
                                                usblink2Info.BTMacAddress = BTMacAddress;
                                            }
                                            if (usblink2Info.DeviceType == Usblink2DeviceType.USB_WiFi ||
                                                 usblink2Info.DeviceType == Usblink2DeviceType.USB_WiFiBt    )
                                            {
                                                wvlClient.GetMacAddress(ref MacAddress);
                                                usblink2Info.MacAddress = MacAddress;
                                            }

                                            // Always passes, so a USB_Only device, which matches
                                            // neither check, leaves both MAC fields unchanged and
                                            // goes on.
                                            step_passed = true;
                                        }
                                        #endregion
                                        break;

                                    case 5:
                                        #region Bluetooth
                                        {
                                            string bluetoothName = null;
                                            // If the name cannot be read, neither BluetoothName
                                            // nor DiscoveryEnabled is touched, but the step still
                                            // passes.
                                            if (wvlClient.GetBluetoothName(ref bluetoothName))
                                            {
                                                usblink2Info.BluetoothName = bluetoothName;

                                                bool bluetoothDiscoveryMode = true;

                                                // Defaults to enabled, so a failed discovery-mode
                                                // read reports discovery as on.
                                                usblink2Info.DiscoveryEnabled = true;

                                                if (wvlClient.GetBluetoothDiscoveryMode(ref bluetoothDiscoveryMode))
                                                {
                                                    usblink2Info.DiscoveryEnabled = bluetoothDiscoveryMode;
                                                }
                                            }
                                        }
                                        step_passed = true;
                                        #endregion
                                        break;

                                    case 6:
                                        #region Name
                                        {
                                            string stationName = null;
                                            // Step 6 is the first step whose failure stops a
                                            // USBLink2 read past the Bluetooth data; if it fails,
                                            // the network fields are never read.
                                            if (wvlClient.GetStationName(ref stationName))
                                            {
                                                usblink2Info.Name = stationName;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 7:
                                        #region Operating Mode and Frequency
                                        {
                                            // AdHoc is only the starting value handed to the call;
                                            // the mode is copied to usblink2Info only if the call
                                            // succeeds.
                                            opMode = OperatingMode.AdHoc;
                                            Frequency freq = Frequency.Automatic;
                                            if (wvlClient.GetOperatingModeAndFrequency(ref opMode, ref freq))
                                            {
                                                usblink2Info.OperatingMode = opMode;
                                                // In MicroAP mode the frequency reported by the
                                                // device is not used, and GHz2_4 is stored instead.
                                                if (usblink2Info.OperatingMode == OperatingMode.MicroAP)
                                                {
                                                    usblink2Info.Frequency = Frequency.GHz2_4;
                                                }
                                                else
                                                {
                                                    usblink2Info.Frequency = freq;
                                                }

                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 8:
                                        #region IP
                                        {
                                            string ip = null;
                                            if (wvlClient.GetIPAddress(ref ip))
                                            {
                                                // Sets again the IPAddress cleared before the loop;
                                                // if this step fails, the address stays empty and
                                                // steps 9–16 are skipped.
                                                usblink2Info.IPAddress = ip;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 9:
                                        #region Subnet
                                        {
                                            string subnet = null;
                                            if (wvlClient.GetSubnetMask(ref subnet))
                                            {
                                                usblink2Info.SubnetMask = subnet;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 10:
                                        #region Gateway
                                        {
                                            string gateway = null;
                                            if (wvlClient.GetDefaultGateway(ref gateway))
                                            {
                                                usblink2Info.DefaultGateway = gateway;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 11:
                                        #region DHCP
                                        {
                                            bool dhcpMode = false;
                                            if (wvlClient.GetDhcpMode(ref dhcpMode))
                                            {
                                                usblink2Info.DhcpEnabled = dhcpMode;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 12:
                                        #region SSID
                                        {
                                            string ssid = null;
                                            if (wvlClient.GetSsid(ref ssid))
                                            {
                                                usblink2Info.Ssid = ssid;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 13:
                                        #region Security Protocol
                                        {
                                            Security security = Security.Disabled;
                                            if (wvlClient.GetNetworkAuthentication(ref security))
                                            {
                                                usblink2Info.NetworkAuthentication = security;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 14:
                                        #region Security Key
                                        {
                                            string key = null;
                                            Int16 keyIndex = 0;
                                            // The key and its index arrive in one call and are
                                            // stored together, or not at all.
                                            if (wvlClient.GetNetworkKey(ref key, ref keyIndex))
                                            {
                                                usblink2Info.NetworkKey = key;
                                                usblink2Info.NetworkKeyIndex = keyIndex;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 15:
                                        #region Micro AP IP
                                        {
                                            string ip = null;
                                            // The MicroAP address is stored apart from IPAddress.
                                            // WriteSelectedUSBLink2 and WriteSelectedUSBLink3 use
                                            // it when OperatingMode is MicroAP.
                                            if (wvlClient.GetMiniIPAddress(ref ip))
                                            {
                                                usblink2Info.IPAddressMicroAP = ip;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;

                                    case 16:
                                        #region Default Name
                                        {
                                            string name = null;
                                            if (wvlClient.GetDefaultName(ref name))
                                            {
                                                usblink2Info.NameMicroAP = name;
                                                step_passed = true;
                                            }
                                        }
                                        #endregion
                                        break;
                                }

                                // Resets the flag so the next case starts from false. Otherwise
                                // step becomes max_step; the loop's increment then makes it 100,
                                // which fails the loop test.
                                if (step_passed)
                                {
                                    step_passed = false;
                                }
                                else
                                {
                                    step = max_step;
                                }
                            }
                        }
                    }

                    // Called once the connection is up, even when StartConfigSession or
                    // GetUsblink2DeviceType failed. Its result alone decides the return value.
                    if (wvlClient.EndConfigSession())
                    {
                        retVal = true;
                    }
                }

                // Runs after every connect attempt, connected or not, so the client is released on
                // each normal return path.
                wvlClient.Disconnect();
                wvlClient.Dispose();
            }
            return retVal;
        }
        #endregion

        #region Public Configuration Load/Save Functions

        /// <summary>
        /// Read the details of the default USB-Link 2 from the ini file
        /// </summary>
        /// <returns>The details read from the config file</returns>
        static USBLink2Info ReadSelectedUSBLink2()
        {
            // A field whose key is missing comes back as an empty string, because the default
            // passed is null. A missing SN therefore gives an empty serial, which AddUSBLink2
            // treats as "nothing selected".
            USBLink2Info usblink2Info = new USBLink2Info();
            // The same builder is reused for each key, and its contents are replaced by every
            // GetPrivateProfileString call.
            StringBuilder strValue = new StringBuilder(maxIniValueLength);

            NativeMethods.GetPrivateProfileString("SELECTED", "IP", null, strValue, (uint)strValue.Capacity, Wvl2ExplorerIni);
            usblink2Info.IPAddress = strValue.ToString();

            NativeMethods.GetPrivateProfileString("SELECTED", "CONNECTION", null, strValue, (uint)strValue.Capacity, Wvl2ExplorerIni);
            // Upper-cased with the invariant culture, so "usb" and "Usb" both match; any other
            // value, or none, leaves ConnectionType at its default.
            switch (strValue.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture))
            {
                case "WIRELESS":
                    usblink2Info.ConnectionType = Usblink2ConnectionType.Wireless;
                    break;
                case "USB":
                    usblink2Info.ConnectionType = Usblink2ConnectionType.Usb;
                    break;
            }

            NativeMethods.GetPrivateProfileString("SELECTED", "SN", null, strValue, (uint)strValue.Capacity, Wvl2ExplorerIni);
            // Trimmed to match the trimmed serial numbers that AddUSBLink2 and UpdateWvl compare
            // against.
            usblink2Info.SerialNumber = strValue.ToString().Trim();

            return usblink2Info;
        }

        /// <summary>
        /// Same read as ReadSelectedUSBLink2, but from the USBLink3 INI; the constructor then sets
        /// IsUsblink3 on the result.
        /// </summary>
        static USBLink2Info ReadSelectedUSBLink3()
        {
            USBLink2Info usblink2Info = new USBLink2Info();
            StringBuilder strValue = new StringBuilder(maxIniValueLength);

            NativeMethods.GetPrivateProfileString("SELECTED", "IP", null, strValue, (uint)strValue.Capacity, Usbl3ExplorerIni);
            usblink2Info.IPAddress = strValue.ToString();

            NativeMethods.GetPrivateProfileString("SELECTED", "CONNECTION", null, strValue, (uint)strValue.Capacity, Usbl3ExplorerIni);
            switch (strValue.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture))
            {
                case "WIRELESS":
                    usblink2Info.ConnectionType = Usblink2ConnectionType.Wireless;
                    break;
                case "USB":
                    usblink2Info.ConnectionType = Usblink2ConnectionType.Usb;
                    break;
            }

            NativeMethods.GetPrivateProfileString("SELECTED", "SN", null, strValue, (uint)strValue.Capacity, Usbl3ExplorerIni);
            usblink2Info.SerialNumber = strValue.ToString().Trim();

            return usblink2Info;
        }

        /// <summary>
        /// Writes only IP and SN; the CONNECTION key read by ReadSelectedUSBLink2 is not written
        /// here.
        /// </summary>
        static void WriteSelectedUSBLink2(USBLink2Info usblink2Info)
        {
            string ip = usblink2Info.IPAddress;
            // A MicroAP device is stored by its MicroAP address, so the IP saved is the one used
            // to reach it in that mode.
            if (usblink2Info.OperatingMode == OperatingMode.MicroAP)
            {
                ip = usblink2Info.IPAddressMicroAP;
            }
            NativeMethods.WritePrivateProfileString("SELECTED", "IP", ip, Wvl2ExplorerIni);
            NativeMethods.WritePrivateProfileString("SELECTED", "SN", usblink2Info.SerialNumber, Wvl2ExplorerIni);
        }

        /// <summary>
        /// Same rule as WriteSelectedUSBLink2, but it writes to the USBLink3 INI.
        /// </summary>
        static void WriteSelectedUSBLink3(USBLink2Info usblink2Info)
        {
            string ip = usblink2Info.IPAddress;
            if (usblink2Info.OperatingMode == OperatingMode.MicroAP)
            {
                ip = usblink2Info.IPAddressMicroAP;
            }
            NativeMethods.WritePrivateProfileString("SELECTED", "IP", ip, Usbl3ExplorerIni);
            NativeMethods.WritePrivateProfileString("SELECTED", "SN", usblink2Info.SerialNumber, Usbl3ExplorerIni);

        }

        /// <summary>
        /// True only for a case-insensitive "YES"; a missing key or any other text gives false.
        /// </summary>
        public static bool ReadLoadLibrary()
        {
            StringBuilder strValue = new StringBuilder(maxIniValueLength);

            NativeMethods.GetPrivateProfileString("DISPLAY", "LOADLIBRARY", null, strValue, (uint)strValue.Capacity, Wvl2ExplorerIni);

            return String.Compare(strValue.ToString(), "YES", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
        }

        /// <summary>
        /// Writes "YES" or "NO", the values ReadLoadLibrary tells apart.
        /// </summary>
        public static void WriteLoadLibrary(bool enabled)
        {
            string loadLibrary = enabled ? "YES" : "NO";

            NativeMethods.WritePrivateProfileString("DISPLAY", "LOADLIBRARY", loadLibrary, Wvl2ExplorerIni);
        }
        #endregion

        #region Private Functions

        #region USB Link 2 Event Handlers

        /// <summary>
        /// The dictionary lock is held only for the insert; the selection check and the event run
        /// outside it. A serial already present is ignored, so a device seen twice raises
        /// USBLink2Added only once.
        /// </summary>
        void AddUSBLink2(USBLink2Info usblink2Info)
        {
            bool addUsblink2 = false;

            lock (usblink2s)
            {
                // Keyed on the trimmed serial, so "ABC " and "ABC" count as the same device.
                if (!this.usblink2s.ContainsKey(usblink2Info.SerialNumber.Trim()))
                {
                    this.usblink2s.Add(usblink2Info.SerialNumber.Trim(), usblink2Info);
                    addUsblink2 = true;
                }

            }

            if (addUsblink2)
            {
                // The new device becomes the selection if it matches the stored serial or if no
                // serial is stored. With an empty stored serial, the first device added is
                // selected and written to the INI, and later additions are then compared to it.
                if (usblink2Info.SerialNumber.Trim() == selectedWvl.SerialNumber.Trim() ||
                    selectedWvl.SerialNumber.Trim() == string.Empty)
                {
                    usblink2Info.IsDefault = true;
                    WriteSelectedUSBLink2(usblink2Info);
                    selectedWvl = usblink2Info;
                }
                // BeginInvoke queues the event and returns at once, so the handler runs on the GUI
                // thread after this method has already returned.
                if (owner.InvokeRequired)
                    owner.BeginInvoke((MethodInvoker)(() => OnUsblink2Added(new Usblink2EventArgs(usblink2Info))));
                else
                    OnUsblink2Added(new Usblink2EventArgs(usblink2Info));
            }
        }

        /// <summary>
        /// USBLink3 counterpart of AddUSBLink2: it inserts under the usblink3s lock, may take over
        /// the selection, then raises USBLink3Added on the owner thread.
        /// </summary>
        void AddUSBLink3(USBLink2Info usblink2Info)
        {
            bool addUsblink2 = false;

            lock (usblink3s)
            {
                if (!this.usblink3s.ContainsKey(usblink2Info.SerialNumber.Trim()))
                {
                    this.usblink3s.Add(usblink2Info.SerialNumber.Trim(), usblink2Info);
                    addUsblink2 = true;
                }

            }

            if (addUsblink2)
            {
                if (usblink2Info.SerialNumber.Trim() == selectedUsbl3.SerialNumber.Trim() ||
                    selectedUsbl3.SerialNumber.Trim() == string.Empty)
                {
                    usblink2Info.IsDefault = true;
                    WriteSelectedUSBLink3(usblink2Info);
                    selectedUsbl3 = usblink2Info;
                }

                // Invoke back on the form thread.
                if (owner.InvokeRequired)
                    owner.BeginInvoke((MethodInvoker)(() => OnUsblink3Added(new Usblink2EventArgs(usblink2Info))));
                else
                    OnUsblink3Added(new Usblink2EventArgs(usblink2Info));
            }
        }

        /// <summary>
        /// Looks up the key by the serial number exactly as given, and raises USBLink2Removed only
        /// when an entry was actually removed.
        /// </summary>
        void RemoveWvl(USBLink2Info usblink2Info)
        {
            bool removeUsblink2 = false;

            lock (usblink2s)
            {
                if (this.usblink2s.ContainsKey(usblink2Info.SerialNumber))
                {
                    removeUsblink2 = this.usblink2s.Remove(usblink2Info.SerialNumber);
                }
            }

            if (removeUsblink2)
            {
                if (owner.InvokeRequired)
                    owner.BeginInvoke((MethodInvoker)(() => OnWvlRemoved(new Usblink2EventArgs(usblink2Info))));
                else
                    OnWvlRemoved(new Usblink2EventArgs(usblink2Info));
            }
        }

        /// <summary>
        /// USBLink3 counterpart of RemoveWvl, raising USBLink3Removed only when an entry left the
        /// dictionary.
        /// </summary>
        void RemoveUsbl3(USBLink2Info usblink2Info)
        {
            bool removeUsblink2 = false;

            lock (usblink3s)
            {
                if (this.usblink3s.ContainsKey(usblink2Info.SerialNumber))
                {
                    removeUsblink2 = this.usblink3s.Remove(usblink2Info.SerialNumber);
                }
            }

            if (removeUsblink2)
            {

                // Invoke back on the form thread.
                if (owner.InvokeRequired)
                    owner.BeginInvoke((MethodInvoker)(() => OnUsbl3Removed(new Usblink2EventArgs(usblink2Info))));
                else
                    OnUsbl3Removed(new Usblink2EventArgs(usblink2Info));
            }
        }

        /// <summary>
        /// Copies connection type, USB device and operating mode into the stored entry, which may
        /// be a different object from the argument. It raises USBLink2Changed with the argument
        /// even when the serial is not in the dictionary.
        /// </summary>
        void UpdateWvl(USBLink2Info usblink2Info)
        {
            lock (usblink2s)
            {
                if (this.usblink2s.ContainsKey(usblink2Info.SerialNumber))
                {
                    USBLink2Info savedWvl = this.usblink2s[usblink2Info.SerialNumber];

                    // The INI is rewritten only for the selected device, and only when its
                    // connection type differs from the one recorded on selectedWvl.
                    if (usblink2Info.SerialNumber.Trim() == selectedWvl.SerialNumber.Trim() &&
                        usblink2Info.ConnectionType != selectedWvl.ConnectionType)
                    {
                        WriteSelectedUSBLink2(usblink2Info);
                    }

                    savedWvl.ConnectionType = usblink2Info.ConnectionType;
                    savedWvl.UsbDevice = usblink2Info.UsbDevice;
                    savedWvl.OperatingMode = usblink2Info.OperatingMode;

                }
            }

            // Invoke back on the form thread.
            if (owner.InvokeRequired)
                owner.BeginInvoke((MethodInvoker)(() => OnUsblink2Changed(new Usblink2EventArgs(usblink2Info))));
            else
                OnUsblink2Changed(new Usblink2EventArgs(usblink2Info));
        }

        /// <summary>
        /// USBLink3 counterpart of UpdateWvl, with the same field copy and selection rewrite.
        /// </summary>
        void UpdateUsbl3(USBLink2Info usblink2Info)
        {
            lock (usblink3s)
            {
                if (this.usblink3s.ContainsKey(usblink2Info.SerialNumber))
                {
                    USBLink2Info savedWvl = this.usblink3s[usblink2Info.SerialNumber];

                    if (usblink2Info.SerialNumber.Trim() == selectedUsbl3.SerialNumber.Trim() &&
                        usblink2Info.ConnectionType != selectedUsbl3.ConnectionType)
                    {
                        WriteSelectedUSBLink3(usblink2Info);
                    }

                    savedWvl.ConnectionType = usblink2Info.ConnectionType;
                    savedWvl.UsbDevice = usblink2Info.UsbDevice;
                    savedWvl.OperatingMode = usblink2Info.OperatingMode;

                }
            }

            // Invoke back on the form thread.
            if (owner.InvokeRequired)
                owner.BeginInvoke((MethodInvoker)(() => OnUsblink3Changed(new Usblink2EventArgs(usblink2Info))));
            else
                OnUsblink3Changed(new Usblink2EventArgs(usblink2Info));
        }

        /// <summary>
        /// Reads the APIImplementations list from rp121032.ini. The name has no path, so Windows
        /// looks for it in the Windows directory. Each exact, case-sensitive match of a known name
        /// sets the matching static flag.
        /// </summary>
        public static void CheckLegacyDriversInstalled()
        {
            StringBuilder iniString = new StringBuilder(1024);
            // A return of 0 means no characters were copied, either because the key is missing or
            // empty, and all flags are left as they were.
            if (GetPrivateProfileString("RP1210Support", "APIImplementations", "", iniString, (uint)iniString.Capacity, "rp121032.ini") == 0)
                return;

            // Entries are not trimmed, so a list written with spaces, such as "A, NULN2R32", does
            // not match " NULN2R32".
            string[] parts = iniString.ToString().Split(new char[] { ',' });
            if (parts.Length == 0)
                return;

            foreach (string driver in parts)
            {
                if ("NULN2R32" == driver)
                {
                    usblink2_drivers_installed = true;
                }
                else if ("CIL7R32" == driver)
                {
                    inline7_drivers_installed = true;
                }
                else if ("NEDL3R32" == driver)
                {
                    edl3_drivers_installed = true;
                }
            }
        }

        #endregion

        #region Event Raising Methods

        /// <summary>
        /// Each raiser checks for subscribers before invoking. These methods are called on the
        /// owner thread through the Add, Remove and Update paths.
        /// </summary>
        protected virtual void OnUsblink2Added(Usblink2EventArgs e)
        {
            if (this.USBLink2Added != null)
            {
                this.USBLink2Added(this, e);
            }
        }


        protected virtual void OnWvlRemoved(Usblink2EventArgs e)
        {
            if (this.USBLink2Removed != null)
            {
                this.USBLink2Removed(this, e);
            }
        }


        protected virtual void OnUsblink2Changed(Usblink2EventArgs e)
        {
            if (this.USBLink2Changed != null)
            {
                this.USBLink2Changed(this, e);
            }
        }

        /// <summary>
        /// Called only from the SelectedUsblink2 setter, after the field and the INI have both
        /// changed.
        /// </summary>
        protected virtual void OnSelectedUsblink2Changed(SelectedWvlChangedEventArgs e)
        {
            if (this.SelectedUSBLink2Changed != null)
            {
                this.SelectedUSBLink2Changed(this, e);
            }
        }

        protected virtual void OnUsblink3Added(Usblink2EventArgs e)
        {
            if (this.USBLink3Added != null)
            {
                this.USBLink3Added(this, e);
            }
        }


        protected virtual void OnUsbl3Removed(Usblink2EventArgs e)
        {
            if (this.USBLink3Removed != null)
            {
                this.USBLink3Removed(this, e);
            }
        }


        protected virtual void OnUsblink3Changed(Usblink2EventArgs e)
        {
            if (this.USBLink3Changed != null)
            {
                this.USBLink3Changed(this, e);
            }
        }

        /// <summary>
        /// Called only from the SelectedUsblink3 setter, after the field and the INI have both
        /// changed.
        /// </summary>
        protected virtual void OnSelectedUsblink3Changed(SelectedWvlChangedEventArgs e)
        {
            if (this.SelectedUSBLink3Changed != null)
            {
                this.SelectedUSBLink3Changed(this, e);
            }
        }
        #endregion

        #region Nested Class Event Handlers

        /// <summary>
        /// Chooses a dictionary by e.IsUsblink3 and holds its lock for the whole handler, including
        /// the device session. A known serial is re-read only when its TattleTale changes; a new
        /// serial is added only if the configuration read succeeds, so a failed read is tried again
        /// on the next beacon.
        /// </summary>
        void wvlListenerUdp_Usblink2BeaconReceived(object sender, WvlBeaconReceivedEventArgs e)
        {
            Dictionary<string, USBLink2Info> _usblink2s = (e.IsUsblink3) ? usblink3s : usblink2s;


            // The Add and Update methods lock the same dictionary again on this thread; C# locks
            // are reentrant, so this nested lock does not block.
            lock (_usblink2s)
            {
                if (_usblink2s.ContainsKey(e.SerialNumber))
                {
                    USBLink2Info updateUsblink2 = _usblink2s[e.SerialNumber];
                    // Refreshed on every beacon from a known device, whatever else changes.
                    updateUsblink2.LastSeen = DateTime.Now;

                    // A different TattleTale from the last beacon triggers a full configuration
                    // read, using the IP address the beacon just reported.
                    if (updateUsblink2.TattleTale != e.TattleTale)
                    {
                        updateUsblink2.TattleTale = e.TattleTale;
                        updateUsblink2.IPAddress = e.IPAddress;

                        // If the read fails, the new TattleTale is already stored, so the next
                        // beacon with the same value does not cause another read.
                        if (GetWvlConfiguration(updateUsblink2))
                        {
                            if (e.IsUsblink3)
                                UpdateUsbl3(updateUsblink2);
                            else
                                UpdateWvl(updateUsblink2);
                        }
                    }
                    else
                    {
                        // TattleTale unchanged
                        if (updateUsblink2.ConnectionType != Usblink2ConnectionType.Wireless || updateUsblink2.ServerMode != e.ServerMode)
                        {
                            // A device last seen over USB that now sends beacons is switched to
                            // Wireless, which makes it eligible for removal on timeout.
                            updateUsblink2.ConnectionType = Usblink2ConnectionType.Wireless;
                            updateUsblink2.ServerMode = e.ServerMode;
                            if (e.IsUsblink3)
                                UpdateUsbl3(updateUsblink2);
                            else
                                UpdateWvl(updateUsblink2);
                        }
                    }
                }
                else
                {
                    // Filled from the beacon first, so GetWvlConfiguration can use the beacon's IP
                    // address and serial to reach the device.
                    USBLink2Info usblink2Info = new USBLink2Info();

                    usblink2Info.ConnectionType = Usblink2ConnectionType.Wireless;
                    usblink2Info.IPAddress = e.IPAddress;
                    usblink2Info.LastSeen = DateTime.Now;
                    usblink2Info.Name = e.Name;
                    usblink2Info.SerialNumber = e.SerialNumber;
                    usblink2Info.ServerMode = e.ServerMode;
                    usblink2Info.TattleTale = e.TattleTale;
                    if (e.IsUsblink3)
                    {
                        usblink2Info.IsUsblink3 = true;
                    }

                    if (GetWvlConfiguration(usblink2Info))
                    {
                        if (e.IsUsblink3)
                        {
                            this.AddUSBLink3(usblink2Info);
                        }
                        else
                        {
                            this.AddUSBLink2(usblink2Info);
                        }
                    }
                }
            }
        }

        void wvlListenerUdp_WvlTimedOut(object sender, Usblink2EventArgs e)
        {
            // The dictionary is chosen by the IsUsblink3 flag on the timed-out info, and the
            // removal goes through RemoveUsbl3 or RemoveWvl to match.
            Dictionary<string, USBLink2Info> _usblink2s = (e.USBLink2Info.IsUsblink3) ? usblink3s : usblink2s;

            lock (_usblink2s)
            {
                if (_usblink2s.ContainsKey(e.USBLink2Info.SerialNumber))
                {
                    // Only entries marked Wireless are removed, so a device that has moved to USB
                    // is kept when its beacons stop.
                    if (_usblink2s[e.USBLink2Info.SerialNumber].ConnectionType == Usblink2ConnectionType.Wireless)
                    {
                        if (e.USBLink2Info.IsUsblink3)
                            RemoveUsbl3(e.USBLink2Info);
                        else
                            RemoveWvl(e.USBLink2Info);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when exactly one USBLink3 device is present and none is being tracked yet.
        /// With two attached, or one already tracked, nothing happens.
        /// </summary>
        void wvlListenerUsb_Usbl3DeviceAttached(object sender, DeviceAttachedEventArgs e)
        {
            UsbDevice[] connectedUsbDevices = wvlListenerUsb.GetDetectedUsblink3s();
            if (connectedUsbDevices != null && connectedUsbDevices.Length == 1 && usblink3 == null)
            {
                usblink3 = new USBLink2Info();

                usblink3.ConnectionType = Usblink2ConnectionType.Usb;
                usblink3.Usbl3Device = connectedUsbDevices[0];
                usblink3.IsUsblink3 = true;
                // If the read succeeds, the device is updated when already listed, for example
                // known from beacons, and added otherwise. If it fails, the entry is dropped and
                // usblink3 is set back to null, so a later attach event can try again.
                if (GetWvlConfiguration(usblink3))
                {
                    lock (usblink3s)
                    {
                        if (usblink3s.ContainsKey(usblink3.SerialNumber))
                        {
                            UpdateUsbl3(usblink3);
                        }
                        else
                        {
                            AddUSBLink3(usblink3);
                        }
                    }
                }
                else
                {
                    RemoveUsbl3(usblink3);
                    usblink3 = null; // This is to remove the USBLink3
                }

                // Turns the broadcast listener on once the settings are read, so that it takes
                // none of the replies meant for the read.
                wvlListenerUsb.StartBroadcastListener = true;
            }
        }

        /// <summary>
        /// USBLink2 counterpart of wvlListenerUsb_Usbl3DeviceAttached; it does not set IsUsblink3,
        /// so the device goes into usblink2s.
        /// </summary>
        void wvlListenerUsb_DeviceAttached(object sender, DeviceAttachedEventArgs e)
        {
            UsbDevice[] connectedUsbDevices = wvlListenerUsb.GetDetectedUsblink2s();
            if (connectedUsbDevices != null && connectedUsbDevices.Length == 1 && usbWvl == null)
            {
                usbWvl = new USBLink2Info();

                usbWvl.ConnectionType = Usblink2ConnectionType.Usb;
                usbWvl.UsbDevice = connectedUsbDevices[0];

                if (GetWvlConfiguration(usbWvl))
                {
                    lock (usblink2s)
                    {
                        if (usblink2s.ContainsKey(usbWvl.SerialNumber))
                            UpdateWvl(usbWvl);
                        else
                            AddUSBLink2(usbWvl);
                    }
                }
                else
                {
                    RemoveWvl(usbWvl);
                    usbWvl = null;
                }

                // Turned on whatever the outcome of the read, once the single-device case has been
                // handled.
                wvlListenerUsb.StartBroadcastListener = true;
            }
        }

        /// <summary>
        /// Acts only once no USBLink2 devices remain and one is being tracked. It removes that
        /// entry and clears usbWvl so the next attach is handled again.
        /// </summary>
        void wvlListenerUsb_DeviceDetached(object sender, DeviceAttachedEventArgs e)
        {
            UsbDevice[] connectedUsbDevices = wvlListenerUsb.GetDetectedUsblink2s();
            if (connectedUsbDevices != null && connectedUsbDevices.Length == 0 && usbWvl != null)
            {
                RemoveWvl(usbWvl);
                usbWvl = null;
            }
        }

        /// <summary>
        /// USBLink3 counterpart of wvlListenerUsb_DeviceDetached, clearing usblink3 when the last
        /// device goes.
        /// </summary>
        void wvlListenerUsb_Usbl3DeviceDetached(object sender, DeviceAttachedEventArgs e)
        {
            UsbDevice[] connectedUsbDevices = wvlListenerUsb.GetDetectedUsblink3s();
            if (connectedUsbDevices != null && connectedUsbDevices.Length == 0 && usblink3 != null)
            {
                RemoveUsbl3(usblink3);
                usblink3 = null;
            }
        }

        /// <summary>
        /// Re-reads the tracked USB device after a settings broadcast. The broadcast listener is
        /// off during the read so the read's own traffic is not taken as another broadcast.
        /// </summary>
        void wvlListenerUsb_SettingsChanged(object sender, DeviceAttachedEventArgs e)
        {
            UsbDevice[] connectedUsbDevices = wvlListenerUsb.GetDetectedUsblink2s();
            if (connectedUsbDevices != null && connectedUsbDevices.Length == 1 && usbWvl != null)
            {
                wvlListenerUsb.StartBroadcastListener = false;

                // On success only an entry already listed, matched by trimmed serial, is updated.
                // On failure the device is removed and usbWvl cleared, so the next attach event
                // reads it again from the start.
                if (GetWvlConfiguration(usbWvl))
                {
                    if (usbWvl != null)
                    {

                        lock (usblink2s)
                        {
                            if (usblink2s.ContainsKey(usbWvl.SerialNumber.Trim()))
                            {
                                UpdateWvl(usbWvl);
                            }
                        }
                    }
                }
                else
                {
                    RemoveWvl(usbWvl);
                    usbWvl = null;
                }

                wvlListenerUsb.StartBroadcastListener = true;
            }
       }


        /// <summary>
        /// USBLink3 counterpart of wvlListenerUsb_SettingsChanged, with the same listener off/on
        /// bracket around the read.
        /// </summary>
        void wvlListenerUsb_Usbl3SettingsChanged(object sender, DeviceAttachedEventArgs e)
        {
            UsbDevice[] connectedUsbDevices = wvlListenerUsb.GetDetectedUsblink3s();
            if (connectedUsbDevices != null && connectedUsbDevices.Length == 1 && usblink3 != null)
            {
                wvlListenerUsb.StartBroadcastListener = false;

                if (GetWvlConfiguration(usblink3))
                {
                    if (usblink3 != null)
                    {

                        lock (usblink3s)
                        {
                            if (usblink3s.ContainsKey(usblink3.SerialNumber.Trim()))
                            {
                                UpdateUsbl3(usblink3);
                            } 
                        }
                    }
                }
                else
                {
                    RemoveUsbl3(usblink3);
                    usblink3 = null;
                }

                wvlListenerUsb.StartBroadcastListener = true;
            }
        }



        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern: the finalizer is suppressed because the listeners have already
        /// been disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The listeners are managed objects, so they are disposed only when disposing is true; a
        /// finalizer call does nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                wvlListenerUdp.Dispose();
                wvlListenerUsb.Dispose();
            }
        }


        /// <summary>
        /// Calls Dispose(false) only if Dispose was never called, and leaves the listeners to their
        /// own cleanup.
        /// </summary>
        ~USBLink2Manager()
        {
            Dispose(false);
        }

        #endregion



    }
}
