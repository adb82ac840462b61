// Stand-in for System.IO.Ports.SerialPort, compiled in off Windows only: Mono's own class can't
// set ReceivedBytesThreshold, never raises DataReceived and can't open a pseudo-terminal. This one
// opens the named device file as a stream and raises DataReceived from a background reader; the
// line settings are only kept, as a pseudo-terminal has none.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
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

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")]
        private static extern int poll(ref PollFd fds, uint nfds, int timeout);

        private void Read(object stream)
        {
            FileStream file = (FileStream)stream;
            PollFd pollFd = new PollFd { fd = (int)file.SafeFileHandle.DangerousGetHandle(), events = 1 };
            byte[] buffer = new byte[ReadBufferSize];
            try
            {
                // Waits in short steps, so that a reader of a closed port never takes the bytes of
                // the next one; the reader closes its own file.
                while (file == BaseStream)
                {
                    if (poll(ref pollFd, 1, 100) < 1 || file != BaseStream)
                        continue;
                    int count = file.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                        break;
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
                // the device went away: the pseudo-terminal hung up
            }
            file.Close();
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
            BaseStream = null;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }
    }
}
