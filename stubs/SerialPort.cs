// Stand-in for System.IO.Ports.SerialPort, compiled in off Windows only: Mono's own class can't
// set ReceivedBytesThreshold, never raises DataReceived and can't open a pseudo-terminal. This one
// opens the named device file as a stream and raises DataReceived from a background reader; the
// line settings are only kept, as a pseudo-terminal has none.
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort : Component
    {
        public int ReadBufferSize { get; set; } = 4096;
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int ReceivedBytesThreshold { get; set; }
        public bool RtsEnable { get; set; }
        public bool DtrEnable { get; set; }
        public Handshake Handshake { get; set; }
        public string PortName { get; set; } = "COM1";
        public Stream BaseStream { get; private set; }
        public bool IsOpen { get { return BaseStream != null; } }
        public event SerialDataReceivedEventHandler DataReceived;

        private Queue<byte> received = new Queue<byte>();

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public static string[] GetPortNames()
        {
            List<string> names = new List<string>(Directory.GetFiles("/dev", "ttyS*"));
            names.AddRange(Directory.GetFiles("/dev", "ttyUSB*"));
            return names.ToArray();
        }

        public void Open()
        {
            BaseStream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite);
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start(BaseStream);
        }

        private void Read(object stream)
        {
            byte[] buffer = new byte[ReadBufferSize];
            try
            {
                int count;
                // A read still pending when the port is closed ends the reader with what it got.
                while ((count = ((Stream)stream).Read(buffer, 0, buffer.Length)) > 0 && stream == BaseStream)
                {
                    lock (received)
                        for (int i = 0; i < count; i++)
                            received.Enqueue(buffer[i]);
                    // The handler reads the bytes from the port and does not look at the event args,
                    // whose constructor System.dll keeps internal.
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null)
                        handler(this, null);
                }
            }
            catch (IOException)
            {
                // the device went away (pseudo-terminal hung up) or the port was closed
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public int ReadByte()
        {
            lock (received) return received.Dequeue();
        }

        public void DiscardInBuffer()
        {
            lock (received) received.Clear();
        }

        public void Close()
        {
            if (BaseStream != null)
                BaseStream.Close();
            BaseStream = null;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }
    }
}
