// Stand-in for the Renlavio EMEA USB cash drawer, a device these machines lack: a Linux
// pseudo-terminal whose slave end opens like a serial port, answering the drawer's hex codes.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrisaRix.Stubs
{
    public sealed class DrawerStandIn : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;

        private const byte FIRING_CODE = 0x07;
        private static readonly byte[] GET_STATUS_CODE = { 0x1D, 0x61 };
        private static readonly byte[] STATUS_OPEN_CODE = { 0x10, 0x00, 0x00, 0x0F };
        private static readonly byte[] STATUS_CLOSE_CODE = { 0x14, 0x00, 0x00, 0x0F };

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);

        private readonly int _master;
        private readonly int _slave;
        private bool _isOpen;

        public string PortName { get; }

        public DrawerStandIn()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new InvalidOperationException("No pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));

            // Kept open so the master never reads end-of-file while the program reconnects.
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            if (_slave < 0 || tcgetattr(_slave, termios) != 0)
                throw new InvalidOperationException("Cannot open " + PortName + ", errno " + Marshal.GetLastWin32Error());
            cfmakeraw(termios);
            tcsetattr(_slave, TCSANOW, termios);

            new Thread(_answer) { IsBackground = true }.Start();
        }

        private void _answer()
        {
            var buffer = new byte[1];
            byte last = 0;
            while ((long)read(_master, buffer, (IntPtr)1) == 1)
            {
                // Once fired, this stub reports open until it is disposed, since nothing resets
                // the flag; a real drawer reports closed again after it is pushed shut.
                if (buffer[0] == FIRING_CODE)
                    _isOpen = true;
                if (last == GET_STATUS_CODE[0] && buffer[0] == GET_STATUS_CODE[1])
                {
                    byte[] reply = _isOpen ? STATUS_OPEN_CODE : STATUS_CLOSE_CODE;
                    write(_master, reply, (IntPtr)reply.Length);
                }
                last = buffer[0];
            }
        }

        public void Dispose()
        {
            close(_slave);
            close(_master);
        }
    }
}
