using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>
/// Puts a video on YouTube, in chunks so a dropped connection
/// costs part of a piece and not the whole hour. The access token comes from the caller.
/// </summary>
public sealed class YouTubeUploader
{
    private const string Insert = "https://www.googleapis.com/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status";

    // Six failed pieces in a row and the upload stops and says why - a stuck
    // transfer should not spin here forever.
    private const int Tries = 6;

    // A multiple of 256 KiB, the size YouTube asks for on every piece but the last -
    // eight MiB is well inside what they accept and small enough to lose little if one
    // does not make it.
    private const int Piece = 8 * 1024 * 1024;

    public sealed class UploadException(string message) : Exception(message);

    /// <summary>
    /// Uploads the file and returns the id YouTube gave the video. Refusals YouTube
    /// explains, such as a used-up quota, come as UploadException.
    /// </summary>
    public static async Task<string> UploadAsync(
        string path, string title, string description, IReadOnlyList<string> tags, string privacy,
        Func<Task<string>> token, IProgress<double>? progress, CancellationToken ct)
    {
        // An 8 MiB piece on a slow link can outlast the default 100-second timeout. Stopping is
        // left to ct instead.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        // Fetched once, and the same token goes on every request of this upload.
        var access = await token();

        var length = new FileInfo(path).Length;

        // videos.insert comes in two steps: tell YouTube what the video is, then send
        // the bytes to the address it hands back.
        var request = new JsonObject
        {
            ["snippet"] = new JsonObject
            {
                ["title"] = title,
                ["description"] = description,
                ["tags"] = new JsonArray(tags.Select(t => (JsonNode?) t).ToArray()),

                // Science & Technology.
                ["categoryId"] = "28",
            },
            ["status"] = new JsonObject
            {
                ["privacyStatus"] = privacy,

                // Not made for children; that label would bury the video from recommendations.
                ["selfDeclaredMadeForKids"] = false,
            },
        };

        string? address;

        using (var start = new HttpRequestMessage(HttpMethod.Post, Insert))
        {
            start.Content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json");
            start.Headers.Add("X-Upload-Content-Length", length.ToString());
            start.Headers.Add("X-Upload-Content-Type", ContentType(path));
            start.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);

            using var started = await http.SendAsync(start, ct);

            // The session address comes back in Location. A refusal, or an answer without that
            // header, leaves it null.
            address = started.IsSuccessStatusCode && started.Headers.TryGetValues("Location", out var location)
                ? location.First()
                : null;
        }

        if (address is null)
            throw new UploadException("YouTube did not accept the upload.");

        using var video = File.OpenRead(path);
        long done = 0;
        var failures = 0;

        while (done < length)
        {
            // Asked before every piece, the first included. Any failure there comes back as 0, and
            // the check below only moves forward, so a failed query never rewinds the upload.
            var offset = await ReceivedAsync(http, address, access, length, ct);

            // YouTube says how much it has. Going from there, instead of from the bytes
            // read last time, is what makes a quietly broken connection resume rather
            // than keep sending pieces in the wrong place.
            if (offset > done)
            {
                done = offset;
                video.Position = offset;
            }

            // Every piece is full size except the last. A 20 MiB file goes as 8, 8 and 4 MiB.
            var size = (int) Math.Min(Piece, length - done);
            var buffer = new byte[size];
            var read = 0;

            while (read < size)
            {
                var n = await video.ReadAsync(buffer.AsMemory(read), ct);

                // The file is shorter than it said, so the range can never close.
                // Stopping here would just resend the same tail forever.
                if (n == 0)
                    throw new UploadException("The recording is shorter than its own header says.");

                read += n;
            }

            using var message = new HttpRequestMessage(HttpMethod.Put, address);
            message.Content = new ByteArrayContent(buffer);
            // The range end is inclusive, so the first 8 MiB piece is bytes 0-8388607. The total
            // must match the length announced when the session was opened.
            message.Content.Headers.ContentRange = new ContentRangeHeaderValue(done, done + size - 1, length);

            HttpResponseMessage sent;

            try
            {
                // Only HttpRequestException is retried. Cancelling through ct ends the upload at
                // once.
                sent = await http.SendAsync(message, ct);
            }
            catch (HttpRequestException)
            {
                if (++failures >= Tries)
                    throw new UploadException("The connection to YouTube kept failing, so the upload stopped.");

                // Waits grow 2, 4, 6, 8 and 10 seconds. The sixth failure in a row throws before
                // waiting.
                await Task.Delay(TimeSpan.FromSeconds(2 * failures), ct);
                // The failed read already moved the stream forward, so it goes back to the start
                // of the piece.
                video.Position = done;
                continue;
            }

            using var answer = sent;

            // 308 is YouTube's way of saying "I have everything up to there, keep
            // going". Every other answer is the end of the transfer, one way or another.
            if (answer.StatusCode != (HttpStatusCode) 308)
            {
                var body = await answer.Content.ReadAsStringAsync(ct);

                if (answer.StatusCode != HttpStatusCode.OK && answer.StatusCode != HttpStatusCode.Created)
                    throw new UploadException(Reason(body, answer.StatusCode));

                progress?.Report(1);

                return JsonNode.Parse(body)?["id"]?.GetValue<string>()
                       ?? throw new UploadException("YouTube said the video was up, but gave no id.");
            }

            done += size;
            // The count resets only after YouTube has taken a piece, so "in a row" means failures
            // with no progress between them.
            failures = 0;
            progress?.Report((double) done / length);
        }

        // Reached only if the last piece was answered with 308 as well.
        throw new UploadException("YouTube took every piece but never confirmed the video.");
    }

    /// <summary>
    /// Where the upload has got to, asked of YouTube rather than assumed from bytes read.
    /// </summary>
    private static async Task<long> ReceivedAsync(HttpClient http, string address, string access, long length, CancellationToken ct)
    {
        try
        {
            using var query = new HttpRequestMessage(HttpMethod.Put, address);
            query.Content = new ByteArrayContent([]);
            query.Content.Headers.Add("Content-Range", $"bytes */{length}");
            query.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);

            using var answer = await http.SendAsync(query, ct);

            // "Range: bytes=0-123456" ends at the last byte received, so saved is one
            // more than that number.
            if (answer.StatusCode == (HttpStatusCode) 308 &&
                answer.Headers.TryGetValues("Range", out var range) &&
                range.FirstOrDefault() is { } given)
            {
                // "bytes=0-123456" gives "123456", which becomes 123457.
                var dash = given.IndexOf('-') + 1;
                return long.Parse(given[dash..]) + 1;
            }

            // No Range header means nothing has arrived yet.
            return 0;
        }
        catch (Exception) { return 0; }
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp4" => "video/mp4",
        ".mkv" => "video/x-matroska",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        _ => "video/*",
    };

    /// <summary>
    /// What YouTube was angry about, for the reasons a person can be told about - the
    /// ones that are about them instead of about us.
    /// </summary>
    private static string Reason(string body, HttpStatusCode code)
    {
        try
        {
            using var document = JsonDocument.Parse(body);

            var error = document.RootElement.GetProperty("error");

            if (error.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0 &&
                errors[0].TryGetProperty("reason", out var why))
            {
                var reason = why.GetString();

                return reason switch
                {
                    "quotaExceeded" or "uploadLimitExceeded"
                        => "YouTube's upload limit for today is used up. Try again tomorrow.",
                    "youtubeSignupRequired"
                        => "This Google account has no YouTube channel yet. Make one on youtube.com, then try again.",
                    _ => $"YouTube said no ({(int) code}): {error.GetProperty("message").GetString()}",
                };
            }

            // A missing "error" or "message" throws and falls to the bare status below.
            return $"YouTube said no ({(int) code}): {error.GetProperty("message").GetString()}";
        }
        catch
        {
            return $"YouTube said no ({(int) code}).";
        }
    }
}
