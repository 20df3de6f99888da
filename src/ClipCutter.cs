using System.IO;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace AlveVex.Desktop;

/// <summary>Cuts a saved clip down to the part worth keeping, re-encoding it through Windows' own transcoder.</summary>
public static class ClipCutter
{
    /// <summary>
    /// Writes video less its first fromStart and its last fromEnd into temp, keeping the clip's own encoding
    /// settings. Null when done, else what went wrong (temp is then removed).
    /// </summary>
    public static async Task<string?> CutAsync(string video, string temp, TimeSpan fromStart, TimeSpan fromEnd, TimeSpan full)
    {
        if (fromStart + fromEnd >= full)
            return $"the cut would leave nothing of the {full.TotalSeconds:N0}s clip";
        try
        {
            var source = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(video));
            // The transcoder writes into a file that already exists.
            File.WriteAllBytes(temp, []);
            var target = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(temp));
            var profile = await MediaEncodingProfile.CreateFromFileAsync(source);

            // Both trims are lengths: TrimStopTime is how much comes off the end.
            var transcoder = new MediaTranscoder { TrimStartTime = fromStart, TrimStopTime = fromEnd, HardwareAccelerationEnabled = true };
            var prepared = await transcoder.PrepareFileTranscodeAsync(source, target, profile);
            if (!prepared.CanTranscode)
            {
                TryDelete(temp);
                return $"Windows can't cut this clip ({prepared.FailureReason})";
            }
            await prepared.TranscodeAsync().AsTask();
            return null;
        }
        catch (Exception e)
        {
            TryDelete(temp);
            return e.Message;
        }
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
