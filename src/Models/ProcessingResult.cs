namespace AudioFilter.Models;

public class ProcessingResult
{
    /// <summary>
    /// Findings holds log lines such as "[VOSK MUTE: damn]"; FindingItems holds the entries for the
    /// review screen.
    /// </summary>
    public List<string> Findings { get; } = new();
    public List<FindingItem> FindingItems { get; } = new();
    public List<MuteRange> MuteRanges { get; } = new();
    public string OutputSubtitleContent { get; set; } = string.Empty;
    public string? OutputVideoPath { get; set; }
}
