using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AudioFilter.Models;

/// <summary>
/// One subtitle block that holds a filter word, as shown on the review screen.
/// </summary>
public class FindingItem : INotifyPropertyChanged
{
    /// <summary>
    /// Only EditedText and IsAccepted raise PropertyChanged, and only when the value really
    /// changes; a bound view does not see later changes to the other properties.
    /// </summary>
    private string _editedText = string.Empty;
    private bool _isAccepted;

    public int Index { get; set; }
    public string MatchedWord { get; set; } = string.Empty;
    public string OriginalText { get; set; } = string.Empty;
    public string IntendedFilteredText { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
    public MuteRange? MuteRange { get; set; }
    public List<MuteRange> AdditionalMuteRanges { get; set; } = new();

    public string EditedText
    {
        get => _editedText;
        set { if (_editedText != value) { _editedText = value; OnPropertyChanged(); } }
    }

    public bool IsAccepted
    {
        get => _isAccepted;
        set { if (_isAccepted != value) { _isAccepted = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
