namespace AudioFilter.Models;

/// <summary>
/// A span of the video, in seconds, whose audio is silenced.
/// </summary>
public class MuteRange
{
    public MuteRange(double start, double end)
    {
        Start = start;
        End = end;
    }

    public double Start { get; }
    public double End { get; }
}
