/*
 * Runs AudioFilterService end to end on a generated five-second video. MediaFixture is built once
 * for the class. It speaks a sentence with text2wave, puts it over a blue frame with ffmpeg and
 * writes a three-block .srt. The tests cover subtitle-only analysis, recognition with and without
 * the model, the fallback when no clip can be extracted, and the muted output. MaxVolume measures
 * loudness with ffmpeg's volumedetect.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AudioFilter.Models;
using AudioFilter.Services;

namespace AudioFilter.Tests;

/// <summary>
/// A 5 s video made at run time: festival says "well this is a damn good day and i love it" from
/// the start ("damn" at about 0.83-1.10 s), then silence; with its .srt beside it.
/// </summary>
public class MediaFixture
{
    public const string SpokenBlock = "00:00:00,000 --> 00:00:02,600";
    public const string SilentBlock = "00:00:03,000 --> 00:00:04,500";

    public string Folder { get; } = TestSupport.NewTempFolder();
    public string VideoPath => Path.Combine(Folder, "movie.mp4");
    public string SubtitlePath => Path.Combine(Folder, "movie.srt");

    public MediaFixture()
    {
        File.WriteAllText(Path.Combine(Folder, "speech.txt"), "well this is a damn good day and i love it");
        // ffmpeg pads the speech with silence (apad) and cuts both streams at 5 s, so the silent
        // and closing subtitle blocks fall on real video time.
        TestSupport.Run("text2wave", $"-eval (voice_cmu_us_slt_arctic_hts) \"{Folder}/speech.txt\" -o \"{Folder}/speech.wav\"");
        TestSupport.Run("ffmpeg", $"-v error -y -f lavfi -i color=c=blue:s=160x120:r=10:d=5 -i \"{Folder}/speech.wav\" " +
            $"-filter_complex \"[1:a]apad[a]\" -map 0:v -map [a] -t 5 -c:v mpeg4 -c:a aac \"{VideoPath}\"");
        // Block 1 covers the speech and holds damn, block 2 lies in the silence and holds oh my
        // god, and block 3 holds no filtered word.
        File.WriteAllText(SubtitlePath,
            $"1\n{SpokenBlock}\nWell this is a damn good day and I love it\n\n" +
            $"2\n{SilentBlock}\nOh my God, that hurts\n\n" +
            "3\n00:00:04,500 --> 00:00:05,000\nFine.\n");
    }
}

public class MediaTests : IClassFixture<MediaFixture>
{
    private readonly MediaFixture _media;

    public MediaTests(MediaFixture media) => _media = media;

    // As MainWindow joins the services, with FFmpeg initialized as MainViewModel does.
    private static async Task<AudioFilterService> NewAudioFilterService(VoskService vosk)
    {
        TestSupport.UseNewAppDataFolder();
        var ffmpeg = new FFmpegService();
        // InitializeAsync is called with two null arguments and must succeed before the service is
        // built.
        Assert.True(await ffmpeg.InitializeAsync(null, null));
        return new AudioFilterService(ffmpeg, vosk, new SubtitleProcessor(), new FilterManager());
    }

    private static async Task<VoskService> LoadedVosk()
    {
        // An empty folder is enough for Vosk's Model, which only checks that its folder exists;
        // EnsureModelAvailableAsync must then report the model as available.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "models", "vosk-model-en-us-0.22"));
        var vosk = new VoskService();
        Assert.True(await vosk.EnsureModelAvailableAsync(null, null));
        return vosk;
    }

    [Fact]
    public async Task Preflight_finds_one_word_per_block_the_longest_winning_and_cleans_the_subtitle()
    {
        var service = await NewAudioFilterService(new VoskService());

        var result = service.AnalyzeSubtitlesOnly(_media.VideoPath, _media.SubtitlePath);

        // Oh my god is matched as one phrase, the longest candidate in block 2, and each block
        // yields a single finding, so the indices are 1 and 2.
        Assert.Equal(new[] { "damn", "oh my god" }, result.FindingItems.Select(f => f.MatchedWord));
        Assert.Equal(new[] { 1, 2 }, result.FindingItems.Select(f => f.Index));
        Assert.Equal("Well this is a good day and I love it", result.FindingItems[0].EditedText);
        Assert.Equal(", that hurts", result.FindingItems[1].IntendedFilteredText);
        Assert.DoesNotContain("damn", result.OutputSubtitleContent);
        Assert.DoesNotContain("God", result.OutputSubtitleContent);
        Assert.Contains("Fine.", result.OutputSubtitleContent);
        Assert.Equal(Path.Combine(_media.Folder, "movie-output.mp4"), result.OutputVideoPath);
    }

    [Fact]
    public async Task Recognition_mutes_the_spoken_word_skips_the_declined_and_benchmarks()
    {
        var service = await NewAudioFilterService(await LoadedVosk());

        // Only the spoken block is accepted, so block 2's God finding is left out of the findings
        // and mute lines.
        var result = await service.ProcessVideoAsync(_media.VideoPath, _media.SubtitlePath,
            acceptedTimestamps: new HashSet<string> { MediaFixture.SpokenBlock });

        var finding = Assert.Single(result.FindingItems);
        Assert.Equal(MediaFixture.SpokenBlock, finding.Timestamp);
        // The spoken damn lies at about 0.83-1.10 s, and these bounds allow for recognition timing
        // error around it.
        Assert.InRange(finding.MuteRange!.Start, 0.6, 0.85);
        Assert.InRange(finding.MuteRange.End, 1.05, 1.3);
        Assert.Contains(result.Findings, line => line.StartsWith("[VOSK MUTE: damn]"));
        Assert.DoesNotContain(result.Findings, line => line.Contains("God"));

        Assert.True(await service.BenchmarkSpeedAsync(_media.VideoPath, result.MuteRanges) > 0);
    }

    [Fact]
    public async Task Long_speech_is_recognized_in_each_videos_own_audio_when_two_videos_share_a_name()
    {
        var service = await NewAudioFilterService(await LoadedVosk());
        string other = TestSupport.NewTempFolder();
        string silentVideo = Path.Combine(other, "movie.mp4");
        TestSupport.Run("ffmpeg", $"-v error -y -f lavfi -i color=c=blue:s=160x120:r=10:d=5 -f lavfi -i anullsrc=r=16000:cl=mono " +
            $"-t 5 -c:v mpeg4 -c:a aac \"{silentVideo}\"");
        // A block over 60 s makes the service extract each video's whole audio.
        string subtitle = Path.Combine(other, "long.srt");
        File.WriteAllText(subtitle, "1\n00:00:00,000 --> 00:01:01,000\nWell this is a damn good day and I love it\n");

        // Both videos are named movie.mp4 in different folders. The silent one must come out with
        // no match, which shows its audio was extracted again rather than reused from the first
        // run.
        var spoken = await service.ProcessVideoAsync(_media.VideoPath, subtitle);
        var silent = await service.ProcessVideoAsync(silentVideo, subtitle);

        Assert.Contains(spoken.Findings, line => line.StartsWith("[VOSK MUTE: damn]"));
        Assert.Contains(silent.Findings, line => line.StartsWith("Vosk did not find 'damn'"));
    }

    [Fact]
    public async Task Without_the_model_the_range_is_estimated_from_the_subtitle_timing()
    {
        var service = await NewAudioFilterService(new VoskService());

        var result = await service.ProcessVideoAsync(_media.VideoPath, _media.SubtitlePath);

        // 2.6 s over 11 words, "damn" the fifth: 4 and 5 word lengths, widened by 0.04 s.
        var range = result.FindingItems[0].MuteRange!;
        // Worked: 2.6/11 ≈ 0.2364 s per word, so the fifth word spans 0.945 to 1.182 s, widened to
        // about 0.905 and 1.222 s.
        Assert.Equal(2.6 / 11 * 4 - 0.04, range.Start, 3);
        Assert.Equal(2.6 / 11 * 5 + 0.04, range.End, 3);
        Assert.Contains(result.Findings, line => line.StartsWith("[ESTIMATED MUTE: damn]"));
        // With no accepted timestamps passed, both blocks with a filtered word get a range.
        Assert.Equal(2, result.MuteRanges.Count);
    }

    [Fact]
    public async Task A_clip_that_cannot_be_extracted_falls_back_to_the_estimate()
    {
        var service = await NewAudioFilterService(await LoadedVosk());

        // missing.mp4 does not exist, so clip extraction fails and damn gets the same estimated
        // start as in the test above.
        var result = await service.ProcessVideoAsync(Path.Combine(_media.Folder, "missing.mp4"), _media.SubtitlePath);

        Assert.Contains(result.Findings, line => line.StartsWith("VOSK skipped for 'damn'"));
        Assert.Equal(2.6 / 11 * 4 - 0.04, result.FindingItems[0].MuteRange!.Start, 3);
    }

    [Fact]
    public async Task The_output_video_is_silent_inside_the_range_only()
    {
        var service = await NewAudioFilterService(new VoskService());
        string output = Path.Combine(_media.Folder, "movie-output.mp4");
        var progress = new List<double>();

        // 0.78-1.15 s covers the spoken damn; progress.Add collects each reported progress value.
        service.ProcessVideo(output, _media.VideoPath, new List<MuteRange> { new(0.78, 1.15) }, progress.Add);

        Assert.NotEmpty(progress);
        // Below -60 dB counts as silent inside the range, while the windows at 0.1-0.7 s and
        // 1.3-2.2 s, outside it, must stay above -40 dB.
        Assert.True(MaxVolume(output, 0.85, 0.2) < -60);
        Assert.True(MaxVolume(output, 1.3, 0.9) > -40);
        Assert.True(MaxVolume(output, 0.1, 0.6) > -40);

        // With every finding declined there is nothing to mute, and the video is still written.
        string unmuted = Path.Combine(_media.Folder, "unmuted-output.mp4");
        service.ProcessVideo(unmuted, _media.VideoPath, new List<MuteRange>());
        Assert.True(MaxVolume(unmuted, 0.85, 0.2) > -40);
    }

    private static double MaxVolume(string path, double start, double length)
    {
        string log = TestSupport.Run("ffmpeg", string.Create(CultureInfo.InvariantCulture,
            $"-hide_banner -nostdin -ss {start} -t {length} -i \"{path}\" -af volumedetect -vn -f null -"));
        // volumedetect prints max_volume in dB, or -inf for pure silence, which becomes negative
        // infinity so a check of < -60 still holds.
        var match = Regex.Match(log, @"max_volume: (-?[\d.]+|-inf) dB");
        Assert.True(match.Success, log);
        return match.Groups[1].Value == "-inf" ? double.NegativeInfinity : double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    }
}
