/*
 * Checks that VideoLibrary.Load lists nothing for clips whose sidecar is missing or unreadable
 * JSON, and nothing for a folder that does not exist.
 */
using AlveVex.Desktop;

namespace AlveVex.Tests;

public class LibraryTests
{
    [Fact]
    public void A_video_without_its_timing_file_or_with_a_damaged_one_is_left_out()
    {
        var videos = TestData.Folder();
        File.WriteAllBytes(Path.Combine(videos, "loose.mp4"), new byte[10]);
        File.WriteAllBytes(Path.Combine(videos, "bad.mp4"), new byte[10]);
        File.WriteAllText(Path.Combine(videos, "bad.mp4.alvevex.json"), "{ not json");
        Assert.Empty(VideoLibrary.Load(videos));
        Assert.Empty(VideoLibrary.Load(Path.Combine(videos, "missing")));
    }
}
