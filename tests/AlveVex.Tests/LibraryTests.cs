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

    [Fact]
    public void Settings_are_saved_in_the_data_folder_and_loaded_back()
    {
        var data = TestData.Fresh();
        var s = AppSettings.Load();
        s.Key = "k1";
        s.ForeverBufferSeconds = 120;
        s.Notes.Add(new AppNote { Text = "kite the warrior" });
        s.FileProgress["WoWCombatLog.txt"] = new FileProgress { Offset = 42 };
        s.Save();

        Assert.True(File.Exists(Path.Combine(data, "settings.json")));
        var back = AppSettings.Load();
        Assert.Equal(("k1", 120), (back.Key, back.ForeverBufferSeconds));
        Assert.Equal("kite the warrior", Assert.Single(back.Notes).Text);
        Assert.Equal(42, back.FileProgress["WoWCombatLog.txt"].Offset);

        File.WriteAllText(Path.Combine(data, "settings.json"), "{ damaged");
        Assert.Null(AppSettings.Load().Key);
    }
}
