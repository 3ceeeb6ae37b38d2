/*
 * Checks SubtitleProcessor's parsing and word removal. An .srt with a byte order mark and CRLF
 * line ends must parse into blocks with seconds and LF-joined text. Written back and parsed again,
 * it must give the same blocks. Removal must take whole words and phrases without regard to case.
 */
using AudioFilter.Services;

namespace AudioFilter.Tests;

public class SubtitleTests
{
    [Fact]
    public void A_parsed_srt_written_back_parses_to_the_same_blocks()
    {
        string path = Path.Combine(TestSupport.NewTempFolder(), "movie.srt");
        File.WriteAllText(path,
            "\uFEFF1\r\n00:00:01,000 --> 00:00:03,500\r\nFirst line\r\nsecond line\r\n\r\n" +
            "2\r\n00:01:02,250 --> 00:01:04,000\r\nThird\r\n", new System.Text.UTF8Encoding(false));
        var processor = new SubtitleProcessor();

        var blocks = processor.ParseSubtitleFile(path);
        File.WriteAllText(path, processor.GenerateSubtitleOutput(blocks));
        var again = processor.ParseSubtitleFile(path);

        Assert.Equal(2, blocks.Count);
        Assert.Equal("00:00:01,000 --> 00:00:03,500", blocks[0].Timestamp);
        Assert.Equal((1.0, 3.5), (blocks[0].StartSeconds, blocks[0].EndSeconds));
        Assert.Equal("First line\nsecond line", blocks[0].Text);
        // 00:01:02,250 is 60 + 2 + 0.25 = 62.25 s.
        Assert.Equal(62.25, blocks[1].StartSeconds);
        Assert.Equal(
            blocks.Select(b => (b.Timestamp, b.StartSeconds, b.EndSeconds, b.Text)),
            again.Select(b => (b.Timestamp, b.StartSeconds, b.EndSeconds, b.Text)));
    }

    [Fact]
    public void Removal_takes_whole_words_and_phrases_and_tidies_the_spaces()
    {
        var processor = new SubtitleProcessor();

        Assert.Equal("Well, that was it", processor.RemoveFilteredWordsFromText("Well, oh my GOD that was it", "oh my god"));
        // Hello keeps its hell because only whole words are removed, and the spaces each removal
        // leaves, including the one after the line break, are tidied away.
        Assert.Equal("Hello there\nto you", processor.RemoveFilteredWordsFromText("Hello hell there\n hell to you", "hell"));
    }
}
