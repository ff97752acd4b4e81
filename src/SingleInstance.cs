using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Lumen;

/// <summary>
/// The second launch forwards its file path over the pipe and exits; otherwise the first one listens and opens it.
/// </summary>
static class SingleInstance
{
    /// <summary>
    /// The user name keeps each account's mutex and pipe apart; the same string names both.
    /// </summary>
    static readonly string Name = @"Lumen-" + Environment.UserName + "-7d1f";
    static Mutex? s_mutex;

    public static bool TryBecomePrimary(string? path)
    {
        // Stored in a static field so the mutex handle stays open, and this process stays primary,
        // until it exits.
        s_mutex = new Mutex(true, Name, out bool first);
        if (first) return true;

        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            // A timeout throws and lands in the catch.
            pipe.Connect(1500);
            // The path is made absolute here because the primary has its own working directory. No
            // path sends an empty string.
            var bytes = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path.Trim('"')));
            pipe.Write(bytes, 0, bytes.Length);
            return false;
        }
        catch
        {
            // The existing instance didn't answer; open a window of our own.
            return true;
        }
    }

    public static void Listen(Action<string> open)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    // ReadToEnd returns once the client closes its end. open runs on this
                    // background thread.
                    open(reader.ReadToEnd());
                }
                catch (Exception ex)
                {
                    MainWindow.Debug("single instance pipe: " + ex.Message);
                    // The pause keeps a pipe that keeps failing from spinning the loop.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "Lumen single instance" }.Start();
    }
}
