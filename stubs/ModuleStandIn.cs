// Stand-in for a Pelreza module's firmware (Kids, Pets, Guardian) behind its CP210x bridge, which these machines lack.
// It opens a pseudo-terminal and links its slave under a COM name in the working directory (COM3 -> /dev/pts/N), so that
// the library's new SerialPort("COM3", 115200) opens it, and answers each "+<cmd>[;<data>]#\r\n" frame from the data
// that its caller gives it, in the form that CommProtocolModule's decoders read. Any other frame gets no answer.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public sealed class ModuleStandIn : IDisposable
{
    // The module's data: serial bytes b1..bN (b2 the type, b4 the certification), firmware, MACs, diagnosis,
    // charger ADC values and the password that unlocks its serial communication.
    public string[] SerialBytes = new string[0];
    public string Version = "", Revision = "", Mac1 = "", Mac2 = "", Diagnosis = "", Password = "";
    public string[] AdcValues = new string[0];
    // A module that is off or busy answers nothing.
    public bool Silent;

    const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern int close(int fd);

    readonly int master;
    readonly string comName;
    readonly Thread reader;
    volatile bool disposed;
    // In command mode the module's GPS speaks on the same line, a sentence every half second.
    DateTime gpsDue = DateTime.MaxValue;

    public ModuleStandIn(string comName)
    {
        master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("No pseudo-terminal, errno " + Marshal.GetLastWin32Error());
        this.comName = comName;
        File.Delete(comName);
        File.CreateSymbolicLink(comName, Marshal.PtrToStringAnsi(ptsname(master)));
        reader = new Thread(Run) { IsBackground = true };
        reader.Start();
    }

    void Run()
    {
        byte[] buffer = new byte[1024];
        string received = "";
        while (!disposed)
        {
            if (DateTime.UtcNow >= gpsDue)
            {
                Send("$GPGGA,,,,,,0,00,99.99,,,,,,*48\r\n");
                gpsDue = DateTime.UtcNow.AddMilliseconds(500);
            }
            nint count = read(master, buffer, buffer.Length);
            if (count <= 0)
            {
                // Nothing written yet, or EIO while nobody has the slave open: wait a little and read again.
                Thread.Sleep(5);
                continue;
            }
            received += Encoding.ASCII.GetString(buffer, 0, (int)count);
            int end;
            while ((end = received.IndexOf("#\r\n")) >= 0)
            {
                string frame = received.Substring(0, end);
                received = received.Substring(end + 3);
                int start = frame.LastIndexOf('+');
                if (start >= 0)
                    Answer(frame.Substring(start + 1));
            }
        }
    }

    void Answer(string frame)
    {
        if (Silent)
            return;
        string[] parts = frame.Split(new[] { ';' }, 2);
        string data = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "a": Send("+a;" + string.Join(";", SerialBytes) + ";" + Version + ";" + Revision + ";0#\r\n"); break;
            case "m": Send("+m;1;" + Mac1 + ";" + Mac2 + "#\r\n"); break;
            case "b":
            case "f":
            case "s":
            case "d": Send("+" + parts[0] + ";1#\r\n"); break;
            case "c":
                Send("+c;1#\r\n");
                gpsDue = DateTime.UtcNow.AddMilliseconds(500);
                break;
            case "z": if (data == Password) Send("+z;1#\r\n"); break;
            case "g": Send("+g;0#\r\n" + Diagnosis + "\r\n+g;1#\r\n"); break;
            case "A": Send("+A;" + data + "#\r\n"); break;
            case "B": Send("+B;" + string.Join(";", AdcValues) + "#\r\n"); break;
        }
    }

    void Send(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        write(master, bytes, bytes.Length);
    }

    public void Dispose()
    {
        disposed = true;
        reader.Join();
        close(master);
        File.Delete(comName);
    }
}
