// Stand-in for the lightning sensor device, which cannot be had here: the pseudo-terminal that plays its serial
// line. The server opens the slave end through a symlink; this program reads and writes the master end.
using System.Runtime.InteropServices;

namespace SensorStandIn;

sealed class Pty : IDisposable
{
    const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;
    const short POLLIN = 1, POLLHUP = 0x10;

    readonly int master;
    readonly string link;
    readonly Lock writeLock = new();

    public string SlaveName { get; }

    public Pty(string link)
    {
        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("Cannot open a pseudo-terminal, errno " + Marshal.GetLastPInvokeError());
        SlaveName = Marshal.PtrToStringAnsi(ptsname(master))!;

        // Raw mode without echo, set once on the slave; it stays while the master is open. Closing the slave
        // again leaves the master hung up until the server opens the port.
        var slave = open(SlaveName, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        if (slave < 0 || tcgetattr(slave, termios) != 0)
            throw new IOException("Cannot set up " + SlaveName + ", errno " + Marshal.GetLastPInvokeError());
        cfmakeraw(termios);
        tcsetattr(slave, TCSANOW, termios);
        close(slave);

        this.link = link;
        File.Delete(link);
        File.CreateSymbolicLink(link, SlaveName);
    }

    /// <summary>
    /// True while some process holds the slave end open.
    /// </summary>
    public bool Listening
    {
        get
        {
            var pfd = new PollFd { Fd = master };
            return poll(ref pfd, 1, 0) >= 0 && (pfd.Revents & POLLHUP) == 0;
        }
    }

    public void Write(byte[] bytes)
    {
        lock (writeLock)
        {
            for (nint done = 0, n; done < bytes.Length; done += n)
                if ((n = write(master, bytes[(int)done..], bytes.Length - done)) <= 0)
                    return;
        }
    }

    /// <summary>
    /// Lines received from the server, without their line end. A partial line is dropped when the port closes.
    /// </summary>
    public IEnumerable<string> ReadLines()
    {
        var buffer = new byte[4096];
        var pending = "";
        while (true)
        {
            var pfd = new PollFd { Fd = master, Events = POLLIN };
            if (poll(ref pfd, 1, 500) <= 0)
                continue;
            var n = (pfd.Revents & POLLIN) != 0 ? read(master, buffer, buffer.Length) : 0;
            if (n <= 0)
            {
                pending = "";
                Thread.Sleep(200);
                continue;
            }

            var lines = (pending + System.Text.Encoding.ASCII.GetString(buffer, 0, (int)n)).Split('\n');
            pending = lines[^1];
            foreach (var line in lines[..^1].Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
                yield return line;
        }
    }

    public void Dispose()
    {
        File.Delete(link);
        close(master);
    }

    struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fd, nuint count, int timeoutMs);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
}
