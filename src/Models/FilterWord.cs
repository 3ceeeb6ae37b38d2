using System.ComponentModel;

namespace AudioFilter.Models;

public enum FilterCategory
{
    Profanity,
    Sexual,
    Racial,
    Religious,
    Custom
}

/// <summary>
/// A word or phrase to filter. Built-in words come with the program; the others are the user's.
/// </summary>
public class FilterWord : INotifyPropertyChanged
{
    private bool _isEnabled;

    public string Word { get; set; } = string.Empty;
    public FilterCategory Category { get; set; }
    public bool IsBuiltIn { get; set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled != value)
            {
                _isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
