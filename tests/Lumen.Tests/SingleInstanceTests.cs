using System.IO.Pipes;
using System.Reflection;
using System.Text;
using Xunit;

namespace Lumen.Tests;

public sealed class SingleInstanceTests
{
    [Fact]
    public async Task SecondLaunchHandsItsFullPathToTheFirst()
    {
        // The name is fixed per user: a Lumen already running would take the place of the first launch.
        string name = (string)typeof(SingleInstance).GetField("Name", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The mutex and the pipe share this name.
        Assert.False(Mutex.TryOpenExisting(name, out _), "Lumen is running for this user: close it to run this test.");

        // With no other instance, the first call takes the name and reports itself primary.
        Assert.True(SingleInstance.TryBecomePrimary(null));
        // Stands in for SingleInstance.Listen, whose thread can't start without WPF: it logs through MainWindow.Debug.
        using var listener = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte);
        var received = Task.Run(() =>
        {
            listener.WaitForConnection();
            return new StreamReader(listener, Encoding.UTF8).ReadToEnd();
        });

        // The second launch strips the quotes and resolves the relative path against the current
        // directory before sending it.
        Assert.False(SingleInstance.TryBecomePrimary("\"photos/a.jpg\""));
        // The timeout turns a send that never arrives into a failure instead of a hang.
        Assert.Equal(Path.GetFullPath("photos/a.jpg"), await received.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
