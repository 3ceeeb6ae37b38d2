/*
 * Backs a word-filter settings view. At construction it pulls every FilterWord from FilterManager,
 * sorts them by word, and splits them by category into a private master list and a bound
 * ObservableCollection for each of five categories. Typing in SearchText rebuilds every bound
 * collection from its master list by case-insensitive substring match, and sets each category's
 * expanded flag to whether it has hits. Enable flags go back to FilterManager through the toggle
 * command or through a PropertyChanged subscription on each loaded word. The add and remove
 * commands change custom words in FilterManager and patch the custom lists in place instead of
 * reloading.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using AudioFilter.Models;
using AudioFilter.Services;

namespace AudioFilter.ViewModels;

public class FilterViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Source of all filter words and the sink for every add, remove and enable change made here;
    /// set once in the constructor.
    /// </summary>
    private readonly FilterManager _filterManager;
    private string _newCustomWord = string.Empty;
    private string _searchText = string.Empty;
    /// <summary>
    /// Expansion flags for the five category sections. ApplySearchFilter overwrites all five on
    /// every search change, so a manual expand lasts only until the search text changes.
    /// </summary>
    private bool _isProfanityExpanded = false;
    private bool _isSexualExpanded = false;
    private bool _isRacialExpanded = false;
    private bool _isReligiousExpanded = false;
    private bool _isCustomExpanded = false;

    public bool IsProfanityExpanded 
    { 
        get => _isProfanityExpanded;
        set { if (_isProfanityExpanded != value) { _isProfanityExpanded = value; OnPropertyChanged(nameof(IsProfanityExpanded)); } }
    }
    
    public bool IsSexualExpanded 
    { 
        get => _isSexualExpanded;
        set { if (_isSexualExpanded != value) { _isSexualExpanded = value; OnPropertyChanged(nameof(IsSexualExpanded)); } }
    }
    
    public bool IsRacialExpanded 
    { 
        get => _isRacialExpanded;
        set { if (_isRacialExpanded != value) { _isRacialExpanded = value; OnPropertyChanged(nameof(IsRacialExpanded)); } }
    }
    
    public bool IsReligiousExpanded 
    { 
        get => _isReligiousExpanded;
        set { if (_isReligiousExpanded != value) { _isReligiousExpanded = value; OnPropertyChanged(nameof(IsReligiousExpanded)); } }
    }
    
    public bool IsCustomExpanded 
    { 
        get => _isCustomExpanded;
        set { if (_isCustomExpanded != value) { _isCustomExpanded = value; OnPropertyChanged(nameof(IsCustomExpanded)); } }
    }

    /// <summary>
    /// Setting a different value immediately re-filters all five collections and resets the
    /// expansion flags; setting the same value does nothing.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText != value)
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplySearchFilter();
            }
        }
    }

    public string NewCustomWord
    {
        get => _newCustomWord;
        set
        {
            if (_newCustomWord != value)
            {
                _newCustomWord = value;
                OnPropertyChanged(nameof(NewCustomWord));
                // Raised alongside NewCustomWord so anything bound to CanAddCustomWord re-reads it
                // whenever the text changes.
                OnPropertyChanged(nameof(CanAddCustomWord));
            }
        }
    }

    /// <summary>
    /// False for empty or all-whitespace text such as "   "; AddCustomWord repeats this check, so
    /// the add does nothing even if invoked anyway.
    /// </summary>
    public bool CanAddCustomWord => !string.IsNullOrWhiteSpace(NewCustomWord);

    /// <summary>
    /// Bound, possibly search-narrowed views. They are refilled in place rather than replaced, so
    /// these getter-only properties keep the same instances for the view model's lifetime.
    /// </summary>
    public ObservableCollection<FilterWord> ProfanityFilters { get; } = new();
    public ObservableCollection<FilterWord> SexualFilters { get; } = new();
    public ObservableCollection<FilterWord> RacialFilters { get; } = new();
    public ObservableCollection<FilterWord> ReligiousFilters { get; } = new();
    public ObservableCollection<FilterWord> CustomFilters { get; } = new();

    // Store full lists for filtering
    private List<FilterWord> _allProfanityFilters = new();
    private List<FilterWord> _allSexualFilters = new();
    private List<FilterWord> _allRacialFilters = new();
    private List<FilterWord> _allReligiousFilters = new();
    private List<FilterWord> _allCustomFilters = new();

    public event PropertyChangedEventHandler PropertyChanged;
    
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ICommand AddCustomWordCommand { get; }
    public ICommand RemoveCustomWordCommand { get; }
    public ICommand ToggleFilterCommand { get; }
    

    /// <summary>
    /// Commands are created before LoadFilters runs, so the view model is fully populated when the
    /// constructor returns; the add command's can-execute reads CanAddCustomWord at each check.
    /// </summary>
    public FilterViewModel(FilterManager filterManager)
    {
        _filterManager = filterManager;

        AddCustomWordCommand = new RelayCommand(AddCustomWord, () => CanAddCustomWord);
        RemoveCustomWordCommand = new RelayCommand<FilterWord>(RemoveCustomWord);
        ToggleFilterCommand = new RelayCommand<FilterWord>(ToggleFilter);

        LoadFilters();
    }

    /// <summary>
    /// Clears both the bound and the master lists first, so calling this again rebuilds from
    /// FilterManager rather than appending. Ordering by Word here sets the alphabetical order that
    /// search results keep later. Words whose category matches none of the five cases are left out
    /// of every list. The search text is not re-applied, so after a reload all five collections
    /// show their full lists.
    /// </summary>
    public void LoadFilters()
    {
        ProfanityFilters.Clear();
        SexualFilters.Clear();
        RacialFilters.Clear();
        ReligiousFilters.Clear();
        CustomFilters.Clear();
        
        _allProfanityFilters.Clear();
        _allSexualFilters.Clear();
        _allRacialFilters.Clear();
        _allReligiousFilters.Clear();
        _allCustomFilters.Clear();

        var allFilters = _filterManager.GetAllFilters().OrderBy(f => f.Word);

        foreach (var filter in allFilters)
        {
            // Subscribe to changes
            filter.PropertyChanged += Filter_PropertyChanged;

            switch (filter.Category)
            {
                case FilterCategory.Profanity:
                    _allProfanityFilters.Add(filter);
                    ProfanityFilters.Add(filter);
                    break;
                case FilterCategory.Sexual:
                    _allSexualFilters.Add(filter);
                    SexualFilters.Add(filter);
                    break;
                case FilterCategory.Racial:
                    _allRacialFilters.Add(filter);
                    RacialFilters.Add(filter);
                    break;
                case FilterCategory.Religious:
                    _allReligiousFilters.Add(filter);
                    ReligiousFilters.Add(filter);
                    break;
                case FilterCategory.Custom:
                    _allCustomFilters.Add(filter);
                    CustomFilters.Add(filter);
                    break;
            }
        }
    }

    /// <summary>
    /// Forwards only IsEnabled changes to FilterManager, so a checkbox bound directly to a word's
    /// IsEnabled is saved without going through ToggleFilterCommand. Other property changes and
    /// senders that are not a FilterWord are ignored.
    /// </summary>
    private void Filter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FilterWord.IsEnabled))
        {
            if (sender is FilterWord filter)
            {
                _filterManager.UpdateFilterEnabled(filter, filter.IsEnabled);
            }
        }
    }

    private void ApplySearchFilter()
    {
        // Normalises the text, e.g. "  Cat " becomes "cat"; an all-whitespace search becomes empty
        // and shows every word.
        var search = SearchText?.Trim().ToLowerInvariant() ?? string.Empty;
        var hasSearch = !string.IsNullOrEmpty(search);

        // Update each collection based on search
        UpdateFilteredCollection(ProfanityFilters, _allProfanityFilters, search);
        UpdateFilteredCollection(SexualFilters, _allSexualFilters, search);
        UpdateFilteredCollection(RacialFilters, _allRacialFilters, search);
        UpdateFilteredCollection(ReligiousFilters, _allReligiousFilters, search);
        UpdateFilteredCollection(CustomFilters, _allCustomFilters, search);
        
        // Auto-expand categories that have search results, collapse those that don't
        if (hasSearch)
        {
            // With search "cat", a category whose only words are "dog" and "fox" ends up empty and
            // collapsed, while any category with a hit is expanded.
            IsProfanityExpanded = ProfanityFilters.Count > 0;
            IsSexualExpanded = SexualFilters.Count > 0;
            IsRacialExpanded = RacialFilters.Count > 0;
            IsReligiousExpanded = ReligiousFilters.Count > 0;
            IsCustomExpanded = CustomFilters.Count > 0;
        }
        else
        {
            // Collapse all when search is cleared
            IsProfanityExpanded = false;
            IsSexualExpanded = false;
            IsRacialExpanded = false;
            IsReligiousExpanded = false;
            IsCustomExpanded = false;
        }
    }

    /// <summary>
    /// Clears target and re-adds the matching source items in source order; an empty search copies
    /// the whole source. Matching is an ordinal, case-insensitive substring test, so "CAT" matches
    /// "concatenate" however the caller cased it.
    /// </summary>
    private void UpdateFilteredCollection(ObservableCollection<FilterWord> target, List<FilterWord> source, string search)
    {
        target.Clear();
        
        var filtered = string.IsNullOrEmpty(search)
            ? source
            : source.Where(f => f.Word.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var filter in filtered)
        {
            target.Add(filter);
        }
    }

    private void AddCustomWord()
    {
        if (string.IsNullOrWhiteSpace(NewCustomWord)) return;

        // Stored trimmed and lowercased, so "  Foo " is saved as "foo".
        var word = NewCustomWord.Trim().ToLowerInvariant();
        _filterManager.AddCustomFilter(word);

        // A fresh FilterWord is built here for display, enabled and marked not built-in, so
        // RemoveCustomWord's guard lets it through.
        var newFilter = new FilterWord
        {
            Word = word,
            Category = FilterCategory.Custom,
            IsEnabled = true,
            IsBuiltIn = false
        };
        
        // Add to the tracking list, then refill the live collection with the current search
        _allCustomFilters.Add(newFilter);
        // Refilling with the current search means a new word that does not match the search is
        // tracked but stays hidden until the search changes. It appears last because the master
        // list is not re-sorted.
        UpdateFilteredCollection(CustomFilters, _allCustomFilters, SearchText.Trim());
        
        // Clearing the input also raises CanAddCustomWord through the setter, so bindings see the
        // add as unavailable again.
        NewCustomWord = string.Empty;
    }

    private void RemoveCustomWord(FilterWord? filter)
    {
        // Built-in words cannot be removed through this command.
        if (filter == null || filter.IsBuiltIn) return;

        // Remove from filter manager
        _filterManager.RemoveCustomFilter(filter);

        // Automatically remove from UI collection instead of reloading all
        CustomFilters.Remove(filter);
        // Removed from both lists so a later search cannot bring the word back.
        _allCustomFilters.Remove(filter);
    }

    private void ToggleFilter(FilterWord? filter)
    {
        if (filter == null) return;
        
        // Flips the flag, e.g. true becomes false, then pushes the new value to FilterManager.
        filter.IsEnabled = !filter.IsEnabled;
        _filterManager.UpdateFilterEnabled(filter, filter.IsEnabled);
    }

    /// <summary>
    /// Maps a category to its bound collection; any value outside the five named categories falls
    /// back to CustomFilters.
    /// </summary>
    private ObservableCollection<FilterWord> GetFilterCollection(FilterCategory category)
    {
        return category switch
        {
            FilterCategory.Profanity => ProfanityFilters,
            FilterCategory.Sexual => SexualFilters,
            FilterCategory.Racial => RacialFilters,
            FilterCategory.Religious => ReligiousFilters,
            FilterCategory.Custom => CustomFilters,
            _ => CustomFilters
        };
    }
}
