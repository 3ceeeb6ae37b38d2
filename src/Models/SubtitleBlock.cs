namespace AudioFilter.Models;

/// <summary>
/// One .srt cue. Timestamp is the timing line as written, for example
/// "00:00:01,000 --> 00:00:03,500".
/// </summary>
public class SubtitleBlock
{
    public string Timestamp { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string Text { get; set; } = string.Empty;
}
