/*
 * Drives FilterViewModel's commands and search against a FilterManager in a fresh app-data folder.
 * Persistence is checked by building a second FilterManager afterwards. Each assertion on that new
 * manager shows that the change made through the view model reached the saved filters and is not
 * only held in memory.
 */
using AudioFilter.Services;
using AudioFilter.ViewModels;

namespace AudioFilter.Tests;

public class FilterTests
{
    // As MainViewModel joins them: the view model takes the words, then InitializeAsync reloads the manager.
    private static (FilterViewModel, FilterManager) NewFiltersTab()
    {
        TestSupport.UseNewAppDataFolder();
        var manager = new FilterManager();
        var viewModel = new FilterViewModel(manager);
        manager.LoadFilters();
        return (viewModel, manager);
    }

    [Fact]
    public void Toggling_and_custom_words_change_the_enabled_words_and_persist()
    {
        var (viewModel, manager) = NewFiltersTab();
        var damn = viewModel.ProfanityFilters.Single(f => f.Word == "damn");

        viewModel.ToggleFilterCommand.Execute(damn);
        Assert.DoesNotContain("damn", manager.GetEnabledFilterWords());
        Assert.DoesNotContain("damn", new FilterManager().GetEnabledFilterWords());

        // The padded, capitalized input must come back trimmed and lower-cased as darn.
        viewModel.NewCustomWord = "  Darn ";
        viewModel.AddCustomWordCommand.Execute(null);
        Assert.Contains("darn", manager.GetEnabledFilterWords());
        Assert.Contains("darn", new FilterManager().GetEnabledFilterWords());

        // A custom word added in this session is switched off too.
        var darn = viewModel.CustomFilters.Single();
        viewModel.ToggleFilterCommand.Execute(darn);
        Assert.DoesNotContain("darn", new FilterManager().GetEnabledFilterWords());
        // Toggling damn a second time turns it back on, so the command flips the state rather than
        // only disabling.
        viewModel.ToggleFilterCommand.Execute(damn);
        Assert.Contains("damn", new FilterManager().GetEnabledFilterWords());

        viewModel.RemoveCustomWordCommand.Execute(darn);
        Assert.Empty(viewModel.CustomFilters);
        Assert.DoesNotContain(new FilterManager().GetAllFilters(), f => f.Word == "darn");
    }

    [Fact]
    public void A_built_in_word_cannot_be_removed()
    {
        var (viewModel, manager) = NewFiltersTab();
        var hell = viewModel.ProfanityFilters.Single(f => f.Word == "hell");

        // Removing a built-in word must leave both the category list and the enabled words
        // unchanged.
        viewModel.RemoveCustomWordCommand.Execute(hell);

        Assert.Contains(hell, viewModel.ProfanityFilters);
        Assert.Contains("hell", manager.GetEnabledFilterWords());
    }

    [Fact]
    public void Search_narrows_the_lists_and_expands_only_categories_with_hits()
    {
        var (viewModel, _) = NewFiltersTab();
        int profanityCount = viewModel.ProfanityFilters.Count;

        // The search ignores case and matches inside words. DAMN therefore hits damn under
        // profanity and goddamn under religious, and only those two categories expand.
        viewModel.SearchText = "DAMN";

        Assert.Equal(new[] { "damn" }, viewModel.ProfanityFilters.Select(f => f.Word));
        Assert.Equal(new[] { "goddamn" }, viewModel.ReligiousFilters.Select(f => f.Word));
        Assert.True(viewModel.IsProfanityExpanded && viewModel.IsReligiousExpanded);
        Assert.False(viewModel.IsSexualExpanded || viewModel.IsRacialExpanded || viewModel.IsCustomExpanded);

        // Text of only spaces counts as no search, so the full lists return and the categories
        // collapse.
        viewModel.SearchText = "  ";

        Assert.Equal(profanityCount, viewModel.ProfanityFilters.Count);
        Assert.False(viewModel.IsProfanityExpanded || viewModel.IsReligiousExpanded);
    }
}
