// Stand-in for System.IO.Ports.SerialPort under Mono (PrivaLor.csproj swaps it in off Windows with a
// global using alias): Mono's SerialPort cannot open a pseudo-terminal, since it sets the RTS/DTR lines a
// pty does not have, and it never raises DataReceived. This one opens the named terminal device in raw
// mode (8 data bits, no parity), reads it on its own thread and raises DataReceived on each arrival.
// Line speed, parity, stop bits, handshake and RTS mean nothing on a pty: those settings are only kept.
// Only the members 002 calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrivaLor.StandIn
{
    public class SerialPort
    {
        private static readonly SerialDataReceivedEventArgs CharsReceived = (SerialDataReceivedEventArgs)Activator.CreateInstance(
            typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
        private readonly List<byte> received = new List<byte>();
        private int fd = -1;

        public SerialPort() { }

        public SerialPort(string portName) { PortName = portName; }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool RtsEnable { get; set; }
        public int ReadTimeout { get; set; }

        public event SerialDataReceivedEventHandler DataReceived;

        public int BytesToRead { get { lock (received) return received.Count; } }

        public void Open()
        {
            if (fd >= 0)
                throw new InvalidOperationException("The port is already open.");
            int handle = open(PortName, O_RDWR | O_NOCTTY);
            if (handle < 0)
                throw new IOException("Cannot open " + PortName + ": errno " + Marshal.GetLastWin32Error());
            byte[] termios = new byte[256];
            tcgetattr(handle, termios);
            cfmakeraw(termios);
            tcsetattr(handle, 0, termios);
            fd = handle;
            new Thread(() => ReadUntilClosed(handle)) { IsBackground = true, Name = "SerialPort " + PortName }.Start();
        }

        /// <summary>The reading thread closes the device once it sees the port closed.</summary>
        public void Close() { fd = -1; }

        public void DiscardInBuffer()
        {
            tcflush(fd, 0);
            lock (received) received.Clear();
        }

        public void DiscardOutBuffer() { tcflush(fd, 1); }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                count = Math.Min(count, received.Count);
                received.CopyTo(0, buffer, offset, count);
                received.RemoveRange(0, count);
                return count;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(buffer, offset, part, 0, count);
            if ((long)write(fd, part, (IntPtr)count) != count)
                throw new IOException("Cannot write to " + PortName + ": errno " + Marshal.GetLastWin32Error());
        }

        private void ReadUntilClosed(int handle)
        {
            byte[] buffer = new byte[4096];
            var poll = new PollFd { fd = handle, events = 1 };
            while (fd == handle)
            {
                if (Poll(ref poll, 1, 100) <= 0)
                    continue;
                int n = (int)read(handle, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                lock (received)
                    received.AddRange(new ArraySegment<byte>(buffer, 0, n));
                DataReceived?.Invoke(this, CharsReceived);
            }
            close(handle);
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        private struct PollFd
        {
            public int fd;
            public short events, revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern int tcflush(int fd, int queue);
        [DllImport("libc", EntryPoint = "poll")] private static extern int Poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }
}
