// Stand-in for the modem's USB serial ports (its DM port and, after a crash, its QDLoader download port)
// as pseudo-terminals: a port's name is its terminal's /dev/pts path, the name the WMI stand-in
// (stubs/Management) puts in the port's caption. The modem serves the DM port's other end: it does the
// DIAG EFS2 requests it receives (mkdir, open, write, close, sync) under $STANDIN_HOME/modem/efs/ and
// answers each with its results. Frames are HDLC: 0x7D escapes 0x7D/0x7E (byte ^ 0x20), CRC-16/X.25 low
// byte first, 0x7E ends the frame. The QDLoader port is not served. Non-Windows builds only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PrivaLor.Utility;

namespace MbnApi
{
    internal static class ModemPorts
    {
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>();

        /// <summary>The terminal path of a port ("DM" or "QDLoader"), made at the first ask.</summary>
        public static string Name(string port)
        {
            lock (names)
            {
                string name;
                if (!names.TryGetValue(port, out name))
                {
                    int master = posix_openpt(O_RDWR | O_NOCTTY);
                    if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                        throw new IOException("No pseudo-terminal for the " + port + " port");
                    names[port] = name = Marshal.PtrToStringAnsi(ptsname(master));
                    // Held open by the modem too, so its reads do not fail between the service's opens.
                    open(name, O_RDWR | O_NOCTTY);
                    if (port == "DM")
                        new Thread(() => ServeDiag(master)) { IsBackground = true, Name = "DM port " + name }.Start();
                }
                return name;
            }
        }

        private static void ServeDiag(int master)
        {
            var frame = new List<byte>();
            var files = new Dictionary<int, FileStream>();
            byte[] buffer = new byte[4096];
            bool escaped = false;
            while (true)
            {
                int n = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                    Thread.Sleep(100);
                for (int i = 0; i < n; i++)
                {
                    if (buffer[i] == 0x7D)
                    {
                        escaped = true;
                        continue;
                    }
                    if (buffer[i] != 0x7E)
                    {
                        frame.Add(escaped ? (byte)(buffer[i] ^ 0x20) : buffer[i]);
                        escaped = false;
                        continue;
                    }
                    byte[] reply = Answer(frame, files);
                    frame.Clear();
                    if (reply != null)
                        write(master, reply, (IntPtr)reply.Length);
                }
            }
        }

        /// <summary>
        /// One request (0x4B subsystem dispatch, 0x13 EFS2, a 16-bit command, its arguments), done
        /// while the modem is present; the reply repeats the four header bytes, then the results.
        /// </summary>
        private static byte[] Answer(List<byte> frame, Dictionary<int, FileStream> files)
        {
            byte[] request = frame.Take(frame.Count - 2).ToArray();
            if (request.Length < 4 || request[0] != 0x4B || request[1] != 0x13 || !ModemState.Present(ModemState.Read())
                || Crc(request) != BitConverter.ToUInt16(frame.Skip(frame.Count - 2).ToArray(), 0))
                return null;
            // The EFS root always exists on the module.
            string root = Directory.CreateDirectory(Path.Combine(ModemState.Folder, "efs")).FullName;
            Func<int, string> path = at => Path.Combine(root, Encoding.ASCII.GetString(request, at, request.Length - at).TrimEnd('\0').TrimStart('/'));
            Func<int, int> number = at => BitConverter.ToInt32(request, at);
            List<byte> reply = request.Take(4).ToList();
            Action<int[]> add = values => { foreach (int v in values) reply.AddRange(BitConverter.GetBytes(v)); };
            FileStream file;
            switch (BitConverter.ToInt16(request, 2))
            {
                case 9: // mkdir: mode (2 bytes), path -> errno
                    add(new[] { Errno(() => Directory.CreateDirectory(path(6))) });
                    break;
                case 2: // open: flags, mode, path -> fd, errno; O_CREAT 0x40, O_TRUNC 0x200, access in the low two bits
                    int flags = number(4), fd = Enumerable.Range(1, files.Count + 1).First(f => !files.ContainsKey(f));
                    int errno = Errno(() => files[fd] = new FileStream(path(12),
                        (flags & 0x40) == 0 ? FileMode.Open : (flags & 0x200) != 0 ? FileMode.Create : FileMode.OpenOrCreate,
                        (flags & 3) == 0 ? FileAccess.Read : (flags & 3) == 1 ? FileAccess.Write : FileAccess.ReadWrite));
                    add(new[] { errno == 0 ? fd : -1, errno });
                    break;
                case 5: // write: fd, offset, data -> fd, offset, bytes written, errno
                    int length = request.Length - 12;
                    errno = files.TryGetValue(number(4), out file) ? Errno(() => { file.Position = number(8); file.Write(request, 12, length); }) : EBADF;
                    add(new[] { number(4), number(8), errno == 0 ? length : -1, errno });
                    break;
                case 3: // close: fd -> errno
                    errno = files.TryGetValue(number(4), out file) ? Errno(file.Dispose) : EBADF;
                    files.Remove(number(4));
                    add(new[] { errno });
                    break;
                case 48: // sync: a 16-bit field (echoed), path -> the field, a sync token, errno
                    reply.AddRange(request.Skip(4).Take(2));
                    add(new[] { ++syncs, Errno(() => { foreach (FileStream f in files.Values) f.Flush(true); }) });
                    break;
                default:
                    return null;
            }
            ushort crc = Crc(reply.ToArray());
            reply.AddRange(new[] { (byte)crc, (byte)(crc >> 8) });
            return reply.SelectMany(b => b == 0x7D || b == 0x7E ? new[] { (byte)0x7D, (byte)(b ^ 0x20) } : new[] { b }).Concat(new byte[] { 0x7E }).ToArray();
        }

        private static ushort Crc(byte[] data) { return Convert.ToUInt16(CRC16_x25.CRC_16_X25(data), 16); }

        private const int EBADF = 9;
        private static int syncs;

        /// <summary>0 when the file operation succeeds, else the errno its failure stands for.</summary>
        private static int Errno(Action operation)
        {
            try { operation(); return 0; }
            catch (FileNotFoundException) { return 2; }
            catch (DirectoryNotFoundException) { return 2; }
            catch (UnauthorizedAccessException) { return 13; }
            catch (IOException) { return 5; }
            catch (ArgumentException) { return 22; }
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }
}
