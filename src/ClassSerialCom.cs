/*
 * Lists serial ports in a combo box from a background polling thread and keeps one chosen port
 * open at 9600 baud, 8 data bits and even parity. Incoming bytes are collected as hex text in
 * bytesHex. A start marker's header gives the expected block length, which drives a progress bar.
 * The end marker hands the text to ClassResults, which parses it and writes a CSV, and the report
 * is then opened. init must run first, because it stores the combo box, form and results that the
 * thread and the receive event reach through Invoke. The last opened port is kept in the registry
 * and reselected on the first scan.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;


namespace RalveLor
{
    class ClassSerialCom
    {
        /// <summary>
        /// ChangeComPortName replaces this with a new SerialPort on every switch, and
        /// CloseDispose_port sets it to null, so a reference taken earlier can end up pointing at a
        /// disposed port.
        /// </summary>
        public SerialPort com = new SerialPort();
        /// <summary>
        /// Holds the SerDevice entries from the last rebuild; LoadCOMports refills it in place only
        /// when the number of port names changes.
        /// </summary>
        public ArrayList SerDevices = new ArrayList();
        /// <summary>
        /// The controls are stored before the thread starts, because the thread invokes on
        /// ComboPort straight away; init_port then gives com a port name that does not exist.
        /// </summary>
        public void init(ComboBox sComboPort, ClassResults sResults, frmMain frm)
        {
            ComboPort = sComboPort;
            results = sResults;
            frmMain1 = frm;
            tAbort = false;
            t = new Thread(ThreadLoadCOMports);
            t.Name = "LoadCOMports";
            t.Start();
            init_port();
        }
        /// <summary>
        /// Set while LoadCOMports rebuilds the list; ChangeComPortName waits for it to clear before
        /// opening a port.
        /// </summary>
        public bool isLoadCOMports = false;
        public Thread t;
        /// <summary>
        /// Two lowercase hex characters per received byte. It grows with each event and is cleared
        /// after a finished reading or a successful port switch.
        /// </summary>
        public string bytesHex;
        public bool tAbort = false;


        private ComboBox ComboPort;
        /// <summary>
        /// The selection is saved on the UI thread before each scan, so that
        /// ThreadLoadCOMportsGuiAccess can restore it once the data source has been replaced.
        /// </summary>
        private int ComboPortSelectedIndexOld;
        private object ComboPortSelectedValueOld;
        private ClassResults results;
        /// <summary>
        /// Port to select after a rebuild: either the one port that appeared since the last scan,
        /// or on the first scan the port saved in the registry; empty otherwise.
        /// </summary>
        private string devNameNew;

        private void init_port()
        {
            com.ReadBufferSize = 4096;
            com.BaudRate = 9600;
            com.DataBits = 8;
            com.Parity = Parity.Even;
            com.StopBits = StopBits.One;
            // A threshold of 1 raises DataReceived as soon as any byte is waiting.
            com.ReceivedBytesThreshold = 1;
            com.RtsEnable = true;
            com.DtrEnable = false;
            com.Handshake = Handshake.None;
            // Leaves com configured but unopened until ChangeComPortName is given a real name.
            com.PortName = NotExistingPort;
            com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
        }

        /// <summary>
        /// Stops polling, unhooks the receive handler and disposes the port. The 200 ms pause
        /// equals one polling sleep, which gives the loop a chance to see tAbort before the thread
        /// is aborted. Afterwards com is null.
        /// </summary>
        public void CloseDispose_port()
        {
            tAbort = true;
            BlocklaengeByte = 0;
            // A new delegate with the same target and method removes the handler that init_port
            // added.
            com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
            if (com.IsOpen)
                com.DiscardInBuffer();
            Thread.Sleep(200);
            if (t != null)
                t.Abort();
            if (com.IsOpen)
                com.Close();
            GC.ReRegisterForFinalize(com);
            com.Dispose();
            com = null;
        }

        /// <summary>
        /// Each 200 ms cycle saves the selection on the UI thread and scans on this thread. The
        /// combo box is rebuilt on the UI thread only when LoadCOMports reports a change.
        /// </summary>
        private void ThreadLoadCOMports()
        {
            //d erster start muss über comportchange erfolgen
            while (tAbort == false)
            {
                ComboPort.Invoke(new MethodInvoker(ThreadLoadCOMportsOld));
                // Akualisieren der Datenliste
                if (LoadCOMports())
                    ComboPort.Invoke(new MethodInvoker(ThreadLoadCOMportsGuiAccess));
                Thread.Sleep(200);
            }
        }
        /// <summary>
        /// A failing SelectedValue read is swallowed and keeps the earlier saved value. With no
        /// selection, the saved value becomes "", which LoadCOMports then compares against port
        /// names.
        /// </summary>
        private void ThreadLoadCOMportsOld()
        {
            ComboPortSelectedIndexOld = ComboPort.SelectedIndex;
            if (ComboPort.SelectedIndex != -1)
            {
                try
                {
                    ComboPortSelectedValueOld = ComboPort.SelectedValue;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                ComboPortSelectedValueOld = "";
            }
        }
        /// <summary>
        /// With no earlier selection, the newly found port is opened and selected, or the port is
        /// parked via ChangeComPortName(""). Otherwise the earlier port is reopened and reselected.
        /// Any open that fails clears the selection.
        /// </summary>
        private void ThreadLoadCOMportsGuiAccess()
        {
            // Wieder in GUI ausgeben
            ComboPort.DataSource = null;
            // The combo box gets its own copy of the list, which the polling thread never changes.
            ComboPort.DataSource = new ArrayList(SerDevices);
            //wenn comports vorhanden
            if (SerDevices.Count > 0)
            {
                // Setzen der gleichen Werte für value und display, sonst wird bei gleichen comports nur einer angezeigt
                ComboPort.ValueMember = "DeviceName"; // Defines what Important Data must be pulled for ComboBox, like displaying COM
                ComboPort.DisplayMember = "DeviceText"; // Defines what data to display

            }
            // hat sich etwas geaendert? 0 =Keine Werte
            if (ComboPortSelectedIndexOld == -1)
            {
                if (devNameNew != "")
                {
                    if (ChangeComPortName(devNameNew))
                    {
                        ComboPort.SelectedValue = devNameNew;
                    }
                    else { ComboPort.SelectedIndex = -1; }
                }
                else
                {
                    ComboPort.SelectedIndex = -1;
                    ChangeComPortName("");
                }
            }

            else
            {
                if (ChangeComPortName(ComboPortSelectedValueOld.ToString()))
                
                {
                    // If the old value is no longer among the items, SelectedValue reads back null
                    // and the selection is cleared.
                    ComboPort.SelectedValue = ComboPortSelectedValueOld; if (ComboPort.SelectedValue == null) ComboPort.SelectedIndex = -1;
                }
                else ComboPort.SelectedIndex = -1;
            }
        }
        #region DataReceived
        /// <summary>
        /// Length taken from the current reading's header. Zero means no reading is running; that
        /// allows the start-marker search and stops progress updates.
        /// </summary>
        public int BlocklaengeByte = 0;

        /// <summary>
        /// SerialPort raises this on a worker thread, so every control is reached through Invoke.
        /// All waiting bytes are drained first, then the header is parsed once per reading,
        /// progress is updated, and the reading finishes when the end marker appears.
        /// </summary>
        void com_DataReceived(object Sender, SerialDataReceivedEventArgs e)
        {
            string startReadingHex = "ffd5d5d5";
            string endReadingHex = "ffaaaaaa";
            string blockInfo = "0a"; //wird einmal geschickt nach blockstart
            string blockinfo2 = "1e"; //muss gesucht werden nach blockinfo
            int index = 0;
            while (com.BytesToRead > 0)
            {
                int data = com.ReadByte();
                // Convert.ToString gives hex without leading zeros, so PadLeft turns 10 into "0a";
                // the markers above are written in lowercase to match.
                bytesHex = bytesHex + Convert.ToString(data, 16).PadLeft(2, '0');
            }

            //blockstart suchen
            index = IndexOfHex(bytesHex, startReadingHex);
            // Parsing starts only when at least 51 hex characters are buffered from the marker
            // onward and no reading is running, so a second start marker inside a reading is
            // ignored.
            if (index >= 0 && index + 50 < bytesHex.Length && BlocklaengeByte == 0)
            {
                // aktuelles bild springen

                bytesHex = bytesHex.Substring(index);
                index = 0;
                //läged des blocks bestimmen
                const int blockLength = 4;
                // The byte right after the start marker counts the device block's bytes; for a count
                // of 3, index moves to 3*4/2 + 8 + 2 = 16.
                byte blockcount = Convert.ToByte(bytesHex.Substring(index + startReadingHex.Length, blockLength / 2), 16);

                //fahre ans ende des blockes
                //fahre vor den anfang des nächsten blockes
                index = (blockcount * blockLength / 2) + index + startReadingHex.Length + 2;

                //übertragungsprameterblock abarbeiten
                if (bytesHex.Substring(index, blockInfo.Length) == blockInfo)
                {
                    // The 0a tag is followed by its own count byte, and index moves past count*2
                    // characters plus 4 for the tag and count. A count of 5 moves it by 14.
                    byte blockcount2 = Convert.ToByte(bytesHex.Substring(index + blockInfo.Length, blockLength / 2), 16);
                    index = (blockcount2 * blockLength / 2) + index + 4;
                }
                //findet 1E Block und let blockegröße fest
                if (bytesHex.Substring(index, blockinfo2.Length) == blockinfo2)
                {
                    // Reads the two bytes found four characters after the 1e tag as one 16-bit
                    // value; "0100" there gives 256.
                    BlocklaengeByte = Convert.ToUInt16(bytesHex.Substring(index + blockinfo2.Length + blockLength, blockLength), 16);
                }
                ComboPort.Invoke(new MethodInvoker(DataReceivedGuiStart));
            }


            // Once a length is known, every event moves the bar to the current hex length.
            if (BlocklaengeByte != 0) frmMain1.Invoke(new MethodInvoker(DataReceivedGuiUpdate));
            // ende ist somit bestimmt
            if (IndexOfHex(bytesHex, endReadingHex) >= 0)
            {
                ComboPort.Invoke(new MethodInvoker(DataReceivedGuiAccess));
            }

        }
        frmMain frmMain1;
        void DataReceivedGuiStart()
        {
            frmMain1.Cursor = Cursors.WaitCursor;
            ComboPort.Enabled = false;
            frmMain1.labelHelp.Visible = false;
            frmMain1.Bar1.Visible = true;
            // The maximum counts hex characters: two per expected byte plus 60, so 1000 bytes
            // gives 2060.
            frmMain1.Bar1.Maximum = BlocklaengeByte*2 + 60;
        }

        void DataReceivedGuiUpdate()
        {
            try
            {
                // A value above Maximum makes ProgressBar throw ArgumentOutOfRangeException. The
                // empty catch swallows it and leaves the bar unchanged.
                frmMain1.Bar1.Value = bytesHex.Length;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passes the whole buffer, end marker included, to results, writes the CSV and opens the
        /// report. It then clears the buffer and length and re-enables the UI, so the next start
        /// marker begins a new reading.
        /// </summary>
        void DataReceivedGuiAccess()
        {
            results.Crack(bytesHex);
            results.DumpCsv();
            try
            {
                // Opening the report goes through the shell. A failure is only shown in a message
                // box, and the reset below still runs.
                System.Diagnostics.Process.Start(results.GetReportFilename());
            }
            catch (Exception ex)
            {
            	System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            bytesHex = "";
            frmMain1.Cursor = Cursors.Default;
            BlocklaengeByte = 0;
            frmMain1.labelHelp.Visible = true;
            frmMain1.Bar1.Visible = false;
            ComboPort.Enabled = true;
        }

        #endregion DataReceived

        #region Util


        /// <summary>
        /// Port name used whenever no port is chosen or opening failed.
        /// </summary>
        private string NotExistingPort = "COM100";
        /// <summary>
        /// Finds a marker at a byte boundary of the hex string, two characters per byte; -1 if none.
        /// </summary>
        public static int IndexOfHex(string bytesHex, string marker)
        {
            int index = bytesHex.IndexOf(marker);
            // A match at an odd position spans two bytes, so the search continues. In
            // "1ffd5d5d5d5", "ffd5d5d5" matches only at 1, so the result is -1. Because -1 % 2 is
            // -1 in C#, a failed search ends the loop.
            while (index % 2 == 1)
                index = bytesHex.IndexOf(marker, index + 1);
            return index;
        }
        /// <summary>
        /// Runs on the polling thread. The list is rebuilt only when the number of port names
        /// differs from SerDevices.Count, so replacing one port with another keeps the old list.
        /// Returns true after a rebuild, and false when nothing changed or the thread is aborted
        /// mid-scan.
        /// </summary>
        private bool LoadCOMports()
        {            
            SerialPort serTest = new SerialPort();
            ArrayList SerDevicesThread = new ArrayList();
            // falls soch nicht nicg mehr exestierender Port im letzen Kanal war, abschalten
            bool ProofIndexChange = false;
            devNameNew = "";
            
            string[] PortNames = SerialPort.GetPortNames();

            if (PortNames.Length != SerDevices.Count)
            {
                isLoadCOMports = true;
                foreach (string s in PortNames)
                {
                    serTest.PortName = s;
                    try
                    {
                        // SerDevices still holds the previous list here, so with exactly one port
                        // more after the first scan, the name missing from it is the new port.
                        if ((PortNames.Length - SerDevices.Count) == 1 && firsttime == false && FindSerDevice(s) == false) devNameNew = s;

                        SerDevicesThread.Add(new SerDevice(s, s));
                        // Notes whether the saved selection still exists. This needs
                        // ComboPortSelectedValueOld to be set, which ThreadLoadCOMportsOld does
                        // before each scan.
                        if (ComboPortSelectedValueOld.ToString() == s) ProofIndexChange = true;
                    }
                    catch (System.IO.IOException)
                    {
                        try
                        {
                            serTest.Close();
                        }
                        catch (Exception) { }
                        //beim Abruf erscheint dieser error
                        GC.ReRegisterForFinalize(serTest);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // port benutzt
                        try
                        {
                            serTest.Close();
                        }
                        catch (Exception) { }

                        // The text shows the port as in use, while the value stays the bare port
                        // name.
                        SerDevicesThread.Add(new SerDevice(s + " in use", s));
                        GC.ReRegisterForFinalize(serTest);
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // wird aufgeffangen bei schnellem abbruch der anwendung
                        try
                        {
                            serTest.Close();
                        }
                        catch (Exception) { }
                        // Raised by the Abort in CloseDispose_port. It leaves SerDevices and the
                        // flags as they were.
                        return false;
                    }
                    catch (System.Security.SecurityException ecx)
                    {
                        // break keeps the ports gathered so far and still replaces the list with
                        // them.
                        System.Windows.Forms.MessageBox.Show(ComboPort.Parent, "You can not start this Program from a Network Drive\r\nPlease copy the Program to a Local Disk\r\n" + ecx.Message);
                        break;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ComboPort.Parent, ex.GetType().ToString());
                    }
                }
                serTest.Dispose();
                GC.ReRegisterForFinalize(serTest);
                // wenn vom port zu-oder abgeschalten wurde muss index auf 0 reseted werden
                if (ProofIndexChange == false)
                {
                    ComboPortSelectedValueOld = "";
                    ComboPortSelectedIndexOld = -1;
                }
                SerDevices.Clear();
                SerDevices.AddRange(SerDevicesThread.ToArray());
                // wenn programm gestartet wird zuletzt gewählter device nutzen
                // if devNameNew ist nötig wenn von aussen comport überbrückt wurde
                if (firsttime && devNameNew == "")
                {
                    // Reads the port stored by ChangeComPortName under RegKeyName plus the product
                    // name; it is used only if the fresh list contains it.
                    string LastPortName = (string)Registry.GetValue(RegKeyName + Application.ProductName, "LastPortName", "");
                    if (FindSerDevice(LastPortName)) devNameNew = LastPortName;
                }
                // firsttime is cleared only after a rebuild. A first scan that finds no ports
                // counts as unchanged, so the registry lookup waits until ports exist.
                firsttime = false;
                isLoadCOMports = false;
                return true;
            }
            else
                return false;
        }

        public string RegKeyName = @"HKEY_CURRENT_USER\Software\Mirelix\";

        private bool firsttime = true;
        /// <summary>
        /// Exact, case-sensitive comparison with DeviceName, the bare port name.
        /// </summary>
        public bool FindSerDevice(string DeviceName)
        {
            foreach (SerDevice s in SerDevices)
                if (s.DeviceName == DeviceName) return true;
            return false;
        }
        /// <summary>
        /// Returns true when the name already matches or the new port opened; in that case bytesHex
        /// is cleared after the open. Returns false for "" or a failed open, and both cases park
        /// com on NotExistingPort. Every switch disposes the old SerialPort and builds a new one
        /// through init_port, which hooks the receive handler again.
        /// </summary>
        public bool ChangeComPortName(string PortName)
        {
            if (com.PortName != PortName)
            {
                //laut import aus zip zwingend nötig
                try
                { // port von comboxport ändern
                    if (com.IsOpen)
                        com.Close();
                    GC.ReRegisterForFinalize(com);
                    com.Dispose();
                    com = null;
                    com = new SerialPort();
                    init_port();
                }
                catch (Exception )
                {
                    // A port that fails to close is left unhooked, and a fresh one takes its place.
                    com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                    com = new SerialPort();
                    init_port();
                }

                //neues setzen und öffnen
                if (PortName != "")
                {
                    com.PortName = PortName;
                    //port wird gerade gelesen aus anderm Thread entfenen
                    while (isLoadCOMports) Thread.Sleep(50);
                    try
                    {
                        com.Open();
                        GC.SuppressFinalize(com.BaseStream);
                        com.DiscardInBuffer();
                            // Only a port that opened is remembered for the next start.
                            Registry.SetValue(RegKeyName + Application.ProductName, "LastPortName", PortName);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        //: Port 'COM15' is closed.
                        com.PortName = NotExistingPort;
                        MessageBox.Show(ex.Message);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        com.PortName = NotExistingPort;
                        MessageBox.Show(ex.Message);
                        return false;
                    }
                }
                else
                {
                    com.PortName = NotExistingPort;
                    return false;
                }
                //wird nicht mehr gebraucht
                bytesHex = "";
            }
            return true;
        }
        #endregion Util
        /// <summary>
        /// Combo box item. DeviceText is displayed and DeviceName is the value; both property names
        /// are bound by string in ThreadLoadCOMportsGuiAccess, so renaming them breaks the binding.
        /// </summary>
        public  class SerDevice
        {
            public SerDevice(string DeviceText, string DeviceName)
            {
                mDeviceText = DeviceText;
                mDeviceName = DeviceName;
            }

            protected string mDeviceText;
            public string DeviceText
            {
                get { return mDeviceText; }
            }
            protected string mDeviceName;
            public string DeviceName
            {
                get { return mDeviceName; }
            }
        }
    }
}
