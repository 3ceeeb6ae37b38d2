/*
 * Holds the list of matches shown for review and reorders it so accepted findings stay in a block
 * at the top, with declined ones after them. Accepting sets a finding's EditedText to its filtered
 * text and moves it to the end of the accepted block. It raises FindingAccepted only on a change
 * from not accepted. Declining restores the original text, drops the finding's mute ranges and
 * moves it after any accepted findings. Every change, including LoadFindings, recomputes
 * SummaryText, and LogMessage carries diagnostic lines from the decline path to any subscriber.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using AudioFilter.Models;

namespace AudioFilter.ViewModels;

public class FindingsViewModel : INotifyPropertyChanged
{
    private string _summaryText = string.Empty;

    public ObservableCollection<FindingItem> Findings { get; } = new();

    public string SummaryText
    {
        get => _summaryText;
        set => SetProperty(ref _summaryText, value);
    }

    public ICommand DeclineFindingCommand { get; }
    public ICommand AcceptFindingCommand { get; }

    /// <summary>
    /// Raised only when a finding goes from not accepted to accepted, so accepting it again does
    /// not notify twice.
    /// </summary>
    public event EventHandler<FindingItem>? FindingAccepted;
    public event EventHandler<string>? LogMessage;

    public FindingsViewModel()
    {
        // Null parameters are dropped here, so DeclineFinding and AcceptFinding can use the
        // finding without their own null checks.
        DeclineFindingCommand = new RelayCommand<FindingItem>(finding => 
        { 
            if (finding != null) DeclineFinding(finding); 
        });
        AcceptFindingCommand = new RelayCommand<FindingItem>(finding => 
        { 
            if (finding != null) AcceptFinding(finding); 
        });
    }

    /// <summary>
    /// Replaces the whole list in the given order without sorting by acceptance; the summary is
    /// recomputed once after all items are added.
    /// </summary>
    public void LoadFindings(List<FindingItem> findings)
    {
        Findings.Clear();
        foreach (var finding in findings)
        {
            Findings.Add(finding);
        }
        UpdateSummary();
    }

    public void DeclineFinding(FindingItem finding)
    {
        LogMessage?.Invoke(this, $"[DeclineFinding] Called for Match #{finding.Index} at {finding.Timestamp}");
        LogMessage?.Invoke(this, $"[DeclineFinding] Before: IsAccepted={finding.IsAccepted}");
        
        // Revert to original text when declined
        finding.IsAccepted = false;
        // Declining restores OriginalText, undoing what AcceptFinding put into EditedText.
        finding.EditedText = finding.OriginalText;
        
        LogMessage?.Invoke(this, $"[DeclineFinding] After setting to false: IsAccepted={finding.IsAccepted}");
        
        // Removing from mute list - clear old match data (will regenerate if clicked again)
        finding.MuteRange = null;
        finding.AdditionalMuteRanges.Clear();
        
        // Move declined finding UP: just below all accepted items but before other declined items
        var currentIndex = Findings.IndexOf(finding);
        LogMessage?.Invoke(this, $"[DeclineFinding] Current position in list: {currentIndex}");
        if (currentIndex != -1)
        {
            // Removed before scanning so the finding cannot count as its own neighbour when the
            // insert position is chosen.
            Findings.RemoveAt(currentIndex);
            
            // Find position: after all accepted items, at the start of declined items
            var targetIndex = Findings.Count;
            // Scans from the end for the last accepted item. Example: declining A1 in [A1, A2, D1,
            // D2] leaves [A2, D1, D2]; A2 is found at 0, so targetIndex is 1 and the list becomes
            // [A2, A1, D1, D2].
            for (int i = Findings.Count - 1; i >= 0; i--)
            {
                if (Findings[i].IsAccepted)
                {
                    targetIndex = i + 1; // Insert right after last accepted item
                    break;
                }
            }
            
            LogMessage?.Invoke(this, $"[DeclineFinding] Moving to position: {targetIndex}");
            Findings.Insert(targetIndex, finding);
        }
        
        LogMessage?.Invoke(this, $"[DeclineFinding] Final: IsAccepted={finding.IsAccepted}");
        UpdateSummary();
    }

    public void AcceptFinding(FindingItem finding)
    {
        // Captured before IsAccepted is set, so the event below fires only on a real change.
        var wasAlreadyAccepted = finding.IsAccepted;
        
        finding.IsAccepted = true;
        finding.EditedText = finding.IntendedFilteredText;
        
        // Move accepted finding UP: before all non-accepted items but after other accepted items
        var currentIndex = Findings.IndexOf(finding);
        // If the finding is not in the list, its state still changes and the summary is
        // recomputed, but nothing moves.
        if (currentIndex != -1)
        {
            Findings.RemoveAt(currentIndex);
            
            // Find position: at the start, but after other accepted items
            var targetIndex = Findings.Count;
            // IsAccepted is already true and the finding has been removed, so the scan finds the
            // first other non-accepted item. Example: accepting D2 in [A1, D1, D2] leaves [A1,
            // D1]; D1 is at 1, giving [A1, D2, D1]. With no non-accepted items left, the finding
            // goes to the end.
            for (int i = 0; i < Findings.Count; i++)
            {
                if (!Findings[i].IsAccepted)
                {
                    targetIndex = i; // Insert right before first non-accepted item
                    break;
                }
            }
            
            Findings.Insert(targetIndex, finding);
        }
        
        if (!wasAlreadyAccepted)
        {
            FindingAccepted?.Invoke(this, finding);
        }
        
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Every non-accepted finding counts as declined. With 5 findings of which 3 are accepted,
        // the text reads "3 match(es) will be filtered, 2 declined."
        var acceptedCount = Findings.Count(f => f.IsAccepted);
        var declinedCount = Findings.Count - acceptedCount;
        
        SummaryText = $"{acceptedCount} match(es) will be filtered, {declinedCount} declined.";
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value equals the field under the default comparer;
    /// the calling member's name fills propertyName.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
