using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Dorvodor.USBLink2.Hardware;

namespace Dorvodor.USBLink2.Hardware
{
    /// <summary>
    /// Discovers adapters from UDP broadcasts on port 9297 and drops them once they have been
    /// silent for MonitorTimeout milliseconds.
    /// </summary>
    public class WvlListenerUdp : IDisposable
    {
        #region Constants and Fields

        private const int MaxBeaconSize = 282;
        private const int MonitorInterval = 1000;
        private const int MonitorTimeout = 10000;

        private Dictionary<string, USBLink2Info> wvls = new Dictionary<string, USBLink2Info>();
        private Dictionary<string, USBLink2Info> usbl3 = null;
        private Thread listenThread;
        private Thread monitorThread;
        private Socket socket = null;
        private bool running;

        //The port to listen on.
        private const int Port = 9297;

        #endregion Constants and Fields

        #region Events

        public event WvlBeaconReceivedEventHandler WvlBeaconReceived;

        public event Usblink2EventHandler WvlTimedOut;

        #endregion Events

        #region Methods and Destructors

        /// <summary>
        /// Returns a copy of the current list taken under the lock. Callers may keep or iterate it
        /// freely.
        /// </summary>
        public USBLink2Info[] GetDetectedWvls()
        {
            var devices = new List<USBLink2Info>();

            // We're sharing our wvls object between two threads, flag our access to it
            lock (wvls)
            {
                foreach (var item in wvls)
                {
                    devices.Add(item.Value);
                }
            }

            return devices.ToArray();
        }

        public void Start()
        {
            // Each thread is created only while its field is null or the thread has ended, so
            // calling Start again while running starts no extra threads.
            running = true;

            if (listenThread == null || !listenThread.IsAlive)
            {
                listenThread = new Thread(Listen);
                listenThread.IsBackground = true;
                listenThread.Name = "Wireless WVL2 Listening Thread";
                listenThread.Start();
            }

            if (monitorThread == null)
            {
                monitorThread = new Thread(Monitor);
                monitorThread.IsBackground = true;
                monitorThread.Name = "Wireless WVL2 Monitoring Thread";
                monitorThread.Start();
            }
        }

        public void Stop()
        {
            // The flag is cleared before the socket is closed, so the Interrupted exception in
            // Listen ends that thread instead of rebinding.
            running = false;

            if (socket != null)
            {
                // Closing first unblocks a ReceiveFrom that is waiting in Listen, before the
                // thread is aborted and joined.
                socket.Close();
                socket = null;
            }

            if (listenThread != null && listenThread.IsAlive)
            {
                listenThread.Abort();
                listenThread.Join();
                listenThread = null;
            }

            if (monitorThread != null && monitorThread.IsAlive)
            {
                monitorThread.Abort();
                monitorThread.Join();
                monitorThread = null;
            }

            lock (wvls)
            {
                // Stopping forgets every adapter without raising WvlTimedOut for any of them.
                wvls.Clear();
            }
        }

        private void Listen()
        {
            Byte[] data = new Byte[MaxBeaconSize];
            bool retryListen = true;

            while (retryListen)
            {
                try
                {
                    int count;
                    IPEndPoint listenPt = new IPEndPoint(IPAddress.Any, Port);
                    EndPoint endPt = new IPEndPoint(IPAddress.Any, 0);

                    // Stop may clear the field at any time, so this pass uses its own reference.
                    Socket listenSocket = new Socket(listenPt.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    socket = listenSocket;
                    listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listenSocket.Bind(listenPt);

                    while (retryListen && socket != null)
                    {
                        // A datagram longer than MaxBeaconSize makes ReceiveFrom throw on Windows,
                        // which takes the error path below.
                        count = listenSocket.ReceiveFrom(data, SocketFlags.None, ref endPt);
                        // Trailing NUL padding is dropped so that it does not end up in the last
                        // beacon field.
                        string sData = Encoding.ASCII.GetString(data, 0, count).TrimEnd('\0');

                        //	handle beacon
                        ParseBeacon(sData);
                    }
                }
                catch (System.Net.Sockets.SocketException err)
                {
                    retryListen = false;
                    // Closing the socket in Stop unblocks ReceiveFrom with Interrupted. The outer
                    // loop rebinds only if running is still true, which lets a restart reuse this
                    // thread.
                    if (err.SocketErrorCode == SocketError.Interrupted)
                    {
                        //	called from Stop(), just exit gracefully
                        retryListen = running;
                    }
                    else
                    {
                        // Any other socket error is shown to the user; once it is closed the
                        // socket is bound again while running.
                        MessageBox.Show(err.ErrorCode.ToString("x8") + " : " + err.Message);
                        retryListen = running;
                    }
                }
                catch (ObjectDisposedException)
                {
                    //	Stop() closed the socket before it was used
                    retryListen = running;
                }
                catch (ThreadAbortException)
                {
                    retryListen = false;
                }
                finally
                {
                    if (socket != null)
                    {
                        socket.Close();
                        socket = null;
                    }
                }
            }
        }

        private void Monitor()
        {
            bool go = true;
            while (go)
            {
                try
                {
                    //	since the dictionary is also used in receive thread, need to serialize
                    //	iterate a snapshot instead of the dictionary
                    USBLink2Info[] ulinks = GetDetectedWvls();

                    foreach (USBLink2Info ulink in ulinks)
                    {
                        // An entry expires 10 s after its last beacon, but the check runs only
                        // once a second, so removal lands 10 to 11 s after the adapter went
                        // silent.
                        if (ulink.LastSeen.AddMilliseconds(MonitorTimeout) < DateTime.Now)
                        {
                            lock (wvls)
                            {
                                wvls.Remove(ulink.SerialNumber);
                            }
                            // Raised outside the lock and on the monitoring thread, so Windows
                            // Forms handlers must marshal to the UI thread themselves.
                            OnWvlTimedOut(new Usblink2EventArgs(ulink));
                        }
                    }
                    Thread.Sleep(MonitorInterval);
                }
                catch (ThreadAbortException)
                {
                    go = false;
                }
            }
        }

        private void ParseBeacon(string beacon)
        {
            // Beacon fields are separated by the 0x01 control character.
            char delim = (Char)0x01;

            if (string.IsNullOrEmpty(beacon))
            {
                return;
            }

            // Split the beacon up into its individual parts
            string[] parts = beacon.Split(new char[] { delim });

            // if the count doesn't match, then we probably got an invalid beacon
            if (parts == null || (parts.Length != 5 && parts.Length != 6))
            {
                return;
            }

            IPAddress ipAddr = null;

            // the first part of the beacon is the ip addres.  See if it parses properly
            if (!IPAddress.TryParse(parts[0], out ipAddr))
            {
                return;
            }

            // make sure this beacon has a serial number
            if (string.IsNullOrEmpty(parts[1]))
            {
                return;
            }

            WvlServerMode mode = WvlServerMode.None;
            try
            {
                // see what mode we are in.
                mode = (WvlServerMode)Enum.Parse(typeof(WvlServerMode), parts[4]);
            }
            catch (Exception)
            {
                // the string we got didn't match an enumeration value
                return;
            }

            // Find limitations of this Wvl device
            int protocolVersion = 1;
            try
            {
                // A five-part beacon has no parts[5], so the exception is swallowed and
                // protocolVersion stays 1.
                protocolVersion = System.Convert.ToInt32(parts[5]);
            }
            catch (Exception)
            { 
            }
            // Only protocol version 2 marks a USBLink3. Any other number, or a missing or
            // unparsable one, counts as not.
            bool isUsbl3 = (protocolVersion == 2);

             // create the WvlInfo object
            USBLink2Info ulinkInfo = new USBLink2Info(parts[0], parts[1].Trim(), parts[2].Trim(), parts[3], mode, isUsbl3);

            // the dictionary is also used in Monitor thread, need to serialize
            lock (wvls)
            {
                // Adapters are keyed by trimmed serial number, so repeated beacons from one
                // adapter update a single entry.
                if (wvls.ContainsKey(ulinkInfo.SerialNumber))
                {
                    // For an adapter already listed, only LastSeen is refreshed. Its address, name
                    // and mode stay as in the first beacon seen.
                    wvls[ulinkInfo.SerialNumber].LastSeen = DateTime.Now;
                }
                else
                {
                    wvls.Add(ulinkInfo.SerialNumber, ulinkInfo);
                }
            }

            // send notification of this beacon and build the event args
            OnWvlBeaconReceived(new WvlBeaconReceivedEventArgs(parts[0], parts[1].Trim(), parts[2].Trim(), parts[3], mode,isUsbl3));
        }

        #region Event Invokators

        protected virtual void OnWvlBeaconReceived(WvlBeaconReceivedEventArgs e)
        {
            if (WvlBeaconReceived != null)
            {
                WvlBeaconReceived(this, e);
            }
        }

        protected virtual void OnWvlTimedOut(Usblink2EventArgs e)
        {
            if (WvlTimedOut != null)
            {
                WvlTimedOut(this, e);
            }
        }

        #endregion Event Invokators

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~WvlListenerUdp()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        #endregion Methods and Destructors

        #region IDisposable Members

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only stop the listener when called from Dispose().
            if (disposing)
            {
                // Stop touches other managed objects, so it runs only on an explicit Dispose and
                // never from the finalizer.
                this.Stop();
            }
        }

        #endregion IDisposable Members
    }
}
