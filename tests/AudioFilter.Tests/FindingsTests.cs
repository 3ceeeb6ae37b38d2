/*
 * Checks FindingsViewModel's accept and decline on three findings made by Finding, each starting
 * accepted with a main and an extra mute range. The order of Findings is asserted after each step.
 * Accepted findings come first, then declined ones, with the newest decline placed directly below
 * the accepted.
 */
using AudioFilter.Models;
using AudioFilter.ViewModels;

namespace AudioFilter.Tests;

public class FindingsTests
{
    /// <summary>
    /// Index n gives timestamp 00:00:0n,000 --&gt; 00:00:0n,900, original text damn n, filtered and
    /// edited text n, and mute ranges n to n+0.5 and n+0.6 to n+0.8; the timestamp is well formed
    /// only for n below 10.
    /// </summary>
    private static FindingItem Finding(int index) => new()
    {
        Index = index,
        Timestamp = $"00:00:0{index},000 --> 00:00:0{index},900",
        OriginalText = $"damn {index}",
        IntendedFilteredText = $"{index}",
        EditedText = $"{index}",
        IsAccepted = true,
        MuteRange = new MuteRange(index, index + 0.5),
        AdditionalMuteRanges = new List<MuteRange> { new(index + 0.6, index + 0.8) }
    };

    [Fact]
    public void Decline_restores_the_text_clears_the_ranges_and_moves_below_the_accepted()
    {
        var viewModel = new FindingsViewModel();
        var (first, second, third) = (Finding(1), Finding(2), Finding(3));
        viewModel.LoadFindings(new List<FindingItem> { first, second, third });

        viewModel.DeclineFindingCommand.Execute(first);

        Assert.False(first.IsAccepted);
        Assert.Equal("damn 1", first.EditedText);
        Assert.Null(first.MuteRange);
        Assert.Empty(first.AdditionalMuteRanges);
        Assert.Equal(new[] { second, third, first }, viewModel.Findings);
        Assert.Equal("2 match(es) will be filtered, 1 declined.", viewModel.SummaryText);

        // A second decline goes just below the accepted ones, above the earlier decline.
        viewModel.DeclineFindingCommand.Execute(third);
        Assert.Equal(new[] { second, third, first }, viewModel.Findings);
        Assert.Equal("1 match(es) will be filtered, 2 declined.", viewModel.SummaryText);
    }

    [Fact]
    public void Accept_sets_the_intended_text_moves_up_and_raises_FindingAccepted_once()
    {
        var viewModel = new FindingsViewModel();
        var (first, second, third) = (Finding(1), Finding(2), Finding(3));
        viewModel.LoadFindings(new List<FindingItem> { first, second, third });
        viewModel.DeclineFinding(second);
        viewModel.DeclineFinding(third);
        var accepted = new List<FindingItem>();
        viewModel.FindingAccepted += (_, f) => accepted.Add(f);

        viewModel.AcceptFindingCommand.Execute(third);
        // The second accept on an already accepted finding must not raise FindingAccepted again,
        // which is why accepted holds a single entry.
        viewModel.AcceptFindingCommand.Execute(third);

        Assert.True(third.IsAccepted);
        Assert.Equal("3", third.EditedText);
        // Third moves up to follow first, while second stays declined, so the summary reads 2
        // accepted and 1 declined.
        Assert.Equal(new[] { first, third, second }, viewModel.Findings);
        Assert.Equal(new[] { third }, accepted);
        Assert.Equal("2 match(es) will be filtered, 1 declined.", viewModel.SummaryText);
    }
}
