/*
 * Drives the main window end to end from a test thread that pumps its messages. Each test plugs in
 * virtual ports with socat, builds the window through Start, acts through the port list or the
 * device end of a pty pair, and uses WaitFor to wait for the changes the polling thread makes. The
 * registry value LastPortName is emptied before every test and decides whether a port is reopened
 * on start. The tests run one after another because they share the port links, the registry key
 * and the open forms.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveLor.Tests
{
    /// <summary>
    /// The jobs of the main window, run through frmMain and ClassSerialCom as the program joins them,
    /// with virtual ports from socat (device plugged in while socat runs).
    /// </summary>
    public class JobTests
    {
        const string PortA = "/dev/ttyUSB8", DeviceA = "/tmp/ralvelor-test-device8";
        const string PortB = "/dev/ttyUSB9", DeviceB = "/tmp/ralvelor-test-device9";
        // the program's key (RegKeyName + its product name) under a test folder
        const string RegKeyName = @"HKEY_CURRENT_USER\Software\RalveLor.Tests\", RegKey = RegKeyName + "RalveLor";

        /// <summary>
        /// Four levels up from the test binary's folder; device.sh there is run against the device
        /// end of the pair in the transfer test.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before each one: the invariant
        /// culture gives the German texts the start test expects, and the emptied LastPortName
        /// keeps a port remembered by an earlier test from being reopened.
        /// </summary>
        public JobTests()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Registry.SetValue(RegKey, "LastPortName", "");
        }

        static frmMain Start()
        {
            frmMain form = new frmMain();
            // Set before Show, because Show raises Load and init runs there, so the remembered
            // port is read from the test key.
            form.serialCom.RegKeyName = RegKeyName;
            form.Show();
            // The list fills only after Show returns, so Start waits for the first port to appear.
            WaitFor(() => form.ComboPort.Items.Count > 0);
            return form;
        }

        static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked first and the test fails after 10 seconds; DoEvents lets
            // window timers and calls invoked from the polling thread run on this thread, which
            // owns the window.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        static Process Plug(string port, string device)
        {
            // raw,echo=0 passes bytes through unchanged; one link is the program's port, the other
            // the test's device end.
            Process socat = Process.Start("socat", "pty,link=" + port + ",raw,echo=0 pty,link=" + device + ",raw,echo=0");
            // socat creates the links a moment after it starts.
            WaitFor(() => File.Exists(port) && File.Exists(device));
            return socat;
        }

        static void Unplug(Process socat)
        {
            // socat removes its links when it is ended with SIGTERM
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
            // Returns only once socat has ended, so both links are gone.
            socat.WaitForExit();
        }

        static void Pick(frmMain form, string port)
        {
            // Retried until it sticks, since the port may not be listed yet.
            WaitFor(() => { form.ComboPort.SelectedValue = port; return port.Equals(form.ComboPort.SelectedValue); });
            // Setting the value in code does not raise SelectionChangeCommitted, so the protected
            // raiser is called to run frmMain's handler as a user's pick would.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form.ComboPort, new object[] { EventArgs.Empty });
        }

        // Closes the modal message boxes that ClassSerialCom shows, so that no test waits on one.
        static System.Windows.Forms.Timer CloseMessageBoxes(frmMain form)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // The loop stops after one Close because closing changes Application.OpenForms
                // while it is being enumerated.
                foreach (Form f in Application.OpenForms)
                    if (f != form) { f.Close(); break; }
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void Start_ShowsGermanTextsAndReopensTheLastPort()
        {
            // Remembered before Start, so the program opens PortA by itself.
            Registry.SetValue(RegKey, "LastPortName", PortA);
            Process socat = Plug(PortA, DeviceA);
            frmMain form = Start();
            try
            {
                WaitFor(() => PortA.Equals(form.ComboPort.SelectedValue));
                Assert.True(form.serialCom.com.IsOpen);
                Assert.Equal(PortA, form.serialCom.com.PortName);
                Assert.Equal("Schnittstelle:", form.Controls["labelPort"].Text);
                Assert.StartsWith("Gerät anschließen", form.labelHelp.Text);
                Assert.False(form.Bar1.Visible);
            }
            finally
            {
                form.Close();
                Unplug(socat);
            }
        }

        [Fact]
        public void PortList_SelectsAPluggedInPortAndDropsItWhenItGoes()
        {
            Process socatA = Plug(PortA, DeviceA);
            frmMain form = Start();
            try
            {
                // PortA is present at start but nothing is remembered, so nothing is picked.
                Assert.Equal(-1, form.ComboPort.SelectedIndex);
                Process socatB = Plug(PortB, DeviceB);
                // A port that appears while the program runs is picked and opened without a click.
                WaitFor(() => PortB.Equals(form.ComboPort.SelectedValue));
                Assert.True(form.serialCom.com.IsOpen);
                Unplug(socatB);
                WaitFor(() => form.ComboPort.SelectedIndex == -1);
                Assert.False(form.serialCom.com.IsOpen);
            }
            finally
            {
                form.Close();
                Unplug(socatA);
            }
        }

        [Fact]
        public void ChoosePort_OpensAndRemembersThePickedPort()
        {
            Process socat = Plug(PortA, DeviceA);
            frmMain form = Start();
            try
            {
                Pick(form, PortA);
                Assert.True(form.serialCom.com.IsOpen);
                Assert.Equal(PortA, form.serialCom.com.PortName);
                Assert.Equal(PortA, Registry.GetValue(RegKey, "LastPortName", ""));
            }
            finally
            {
                form.Close();
                Unplug(socat);
            }
        }

        [Fact]
        public void ChoosePort_ClearsTheSelectionWhenThePortCannotBeOpened()
        {
            // a port whose device is gone: a link to nothing
            Process.Start("ln", "-sfn /nonexistent " + PortB).WaitForExit();
            frmMain form = Start();
            // The link is listed, but opening it fails and a message box is shown.
            System.Windows.Forms.Timer closeMessageBox = CloseMessageBoxes(form);
            try
            {
                Pick(form, PortB);
                // The handler's double reset leaves no entry selected.
                Assert.Equal(-1, form.ComboPort.SelectedIndex);
                Assert.False(form.serialCom.com.IsOpen);
            }
            finally
            {
                closeMessageBox.Dispose();
                form.Close();
                // Removes the dangling link so later tests don't list it.
                File.Delete(PortB);
            }
        }

        [Fact]
        public void Transfer_WritesTheReportAndWaitsAgain()
        {
            Registry.SetValue(RegKey, "LastPortName", PortA);
            Process socat = Plug(PortA, DeviceA);
            frmMain form = Start();
            // this machine's Mono does not run the opener: Process.Start throws and the error is shown
            System.Windows.Forms.Timer closeMessageBox = CloseMessageBoxes(form);
            bool barShown = false;
            // The bar is hidden again once the transfer ends, so each change of visibility is
            // recorded to catch that it was ever shown.
            form.Bar1.VisibleChanged += delegate { barShown |= form.Bar1.Visible; };
            try
            {
                WaitFor(() => form.serialCom.com.IsOpen);
                // Trigger 7 and the readings 100, -2 and 3000 go to the device end; -2 checks that
                // readings are decoded as signed 16-bit values.
                Process.Start(Path.Combine(Stubs, "device.sh"), DeviceA + " 7 100 -2 3000").WaitForExit();
                // Only DumpCsv sets the name, so it marks a finished report.
                WaitFor(() => form.results.GetReportFilename() != null);
                Assert.Equal(new[] { "Trigger;7", "Nr;Wert", "1;100", "2;-2", "3;3000" }, File.ReadAllLines(form.results.GetReportFilename()));
                Assert.True(barShown);
                // After the report the window is back to waiting: help text shown, port list
                // enabled, default cursor.
                Assert.False(form.Bar1.Visible);
                Assert.True(form.labelHelp.Visible);
                Assert.True(form.ComboPort.Enabled);
                Assert.Equal(Cursors.Default, form.Cursor);
            }
            finally
            {
                closeMessageBox.Dispose();
                form.Close();
                Unplug(socat);
                if (form.results.GetReportFilename() != null)
                    File.Delete(form.results.GetReportFilename());
            }
        }

        [Fact]
        public void Close_StopsPollingAndClosesThePort()
        {
            Process socat = Plug(PortA, DeviceA);
            frmMain form = Start();
            Pick(form, PortA);
            ClassSerialCom serialCom = form.serialCom;
            // Closing runs CloseDispose_port, which leaves com null; the polling thread ends later
            // on its own, so its end is waited for.
            form.Close();
            Unplug(socat);
            Assert.True(form.IsDisposed);
            Assert.Null(serialCom.com);
            WaitFor(() => !serialCom.t.IsAlive);
        }
    }
}
