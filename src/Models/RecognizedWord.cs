namespace AudioFilter.Models;

/// <summary>
/// A word heard by speech recognition; Start and End are seconds from the start of the clip.
/// </summary>
public record RecognizedWord(string Word, double Start, double End, double Confidence);
