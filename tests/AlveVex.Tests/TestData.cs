// Tests share process-wide state (ALVEVEX_DATA, one OBS, one site), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveVex.Tests;

static class TestData
{
    // Mono's WinForms posts every await to the thread that made its first control, so the tests make their
    // controls on this one thread, which lives and pumps for the whole run, as the app's window thread does.
    static readonly System.Windows.Forms.Control Ui;

    static TestData()
    {
        System.Windows.Forms.Control? made = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            made = new System.Windows.Forms.Control();
            _ = made.Handle;
            ready.Set();
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true, Name = "tests-ui" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Ui = made!;
    }

    /// <summary>Runs WinForms work on the tests' window thread and waits for it.</summary>
    public static void OnUi(Action work) => Ui.Invoke(work);

    /// <summary>A new empty folder, made the app's data folder for this test.</summary>
    public static string Fresh()
    {
        var dir = Folder();
        Environment.SetEnvironmentVariable("ALVEVEX_DATA", dir);
        return dir;
    }

    /// <summary>A port on this machine that nothing listens on now.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "alvevex-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
