using System.Reflection;
using AlveVex.Desktop;

namespace AlveVex.Tests;

public class LibraryTests
{
    [Fact]
    public void A_forever_clip_is_filed_into_its_game_and_read_back_with_its_fight()
    {
        TestData.Fresh();
        var videos = TestData.Folder();
        var recorder = new ForeverRecorder(new AppSettings { VideosDir = videos }, _ => { });
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(ForeverRecorder).GetField("_file", Private)!.SetValue(recorder, Path.Combine(videos, "WoWCombatLog-121326_200000.txt"));
        var first = new DateTime(2026, 12, 13, 20, 0, 5);
        var fight = new FightFinder.Fight { First = first, Last = first.AddSeconds(20), Lines = 5, Zone = "Ashenvale", Entered = first.AddMinutes(-3), YouDied = true };
        fight.Opponents.Add("Rogue-Realm-EU");
        var clip = Path.Combine(videos, "Forever 2026-12-13 20-00-05.mp4");
        File.WriteAllBytes(clip, new byte[1234]);
        typeof(ForeverRecorder).GetMethod("WriteSidecar", Private)!.Invoke(recorder, [clip, fight, first.AddSeconds(-10), first.AddSeconds(30), true]);

        Assert.Equal(1, ForeverRecorder.FileIntoFolders(videos, _ => { }));
        var v = Assert.Single(VideoLibrary.Load(videos));
        Assert.Equal(Path.Combine(ForeverPages.FolderName(first, "Ashenvale"), Path.GetFileName(clip)), v.Name);
        Assert.True(v.IsForever);
        Assert.Equal(TimeSpan.FromSeconds(40), v.Length);
        Assert.Equal(1234, v.Bytes);
        Assert.Equal(fight.Title(), v.Fight!.Title);
        Assert.Equal((first, "Ashenvale", first.AddMinutes(-3)), (v.Fight.First, v.Fight.Zone, v.Fight.Entered));
        Assert.Equal("WoWCombatLog-121326_200000.txt", v.Fight.Log);
        Assert.Equal(-1, v.Fight.Outcome!.Value.Reaction);

        VideoLibrary.MarkUploaded(videos, v.Name, "abc123", "unlisted");
        Assert.Equal("abc123", VideoLibrary.Load(videos)[0].YouTubeId);
    }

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
