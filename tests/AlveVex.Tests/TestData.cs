// Tests share process-wide state (ALVEVEX_DATA, one OBS, one site), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveVex.Tests;

static class TestData
{
    /// <summary>A new empty folder, made the app's data folder for this test.</summary>
    public static string Fresh()
    {
        var dir = Folder();
        Environment.SetEnvironmentVariable("ALVEVEX_DATA", dir);
        return dir;
    }

    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "alvevex-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
