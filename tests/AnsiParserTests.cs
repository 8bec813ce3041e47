/*
 * Tests AnsiParser by feeding whole strings one character at a time and keeping only the
 * characters Feed returns. One group checks that each kind of sequence is dropped. Another reuses
 * a parser across chunks, and a third checks IsRed against SGR codes.
 */
using System.Text;
using Xunit;

namespace VideoGameDiaries.Setup.Tests;

public class AnsiParserTests
{
    // One chunk, one character at a time, as AppendChunk feeds it.
    private static string Feed(AnsiParser parser, string chunk)
    {
        var text = new StringBuilder();
        foreach (var c in chunk)
        {
            if (parser.Feed(c) is char kept)
            {
                text.Append(kept);
            }
        }
        return text.ToString();
    }

    [Theory]
    [InlineData("a\u001b[2J\u001b[?25lb", "ab")]
    [InlineData("a\u001b]0;title\u0007b", "ab")]
    [InlineData("a\u001b]0;title\u001b\\b", "ab")]
    [InlineData("a\u001b=b\u001b[1;1Hc", "abc")]
    [InlineData("a\u001b]0;t\u001b[Kb", "ab")]
    public void DropsEachKindOfSequenceAndKeepsTheText(string output, string expected)
    {
        Assert.Equal(expected, Feed(new AnsiParser(), output));
    }

    [Fact]
    public void KeepsItsPlaceWhenAChunkEndsInsideASequence()
    {
        var parser = new AnsiParser();
        // The first chunk leaves the parser inside a CSI holding "3". "2m" completes code 32, the
        // OSC opened by "]0;ti" is still open at the next chunk, and BEL ends it.
        var text = Feed(parser, "    OK  \u001b[3") + Feed(parser, "2mdone\u001b]0;ti") + Feed(parser, "tle\u0007!");
        Assert.Equal("    OK  done!", text);
    }

    // A colour index of 31 is no red code, and a background colour leaves red text red.
    [Theory]
    [InlineData("\u001b[1;31mx", true)]
    [InlineData("\u001b[91mx\u001b[m", false)]
    [InlineData("\u001b[31m\u001b[0m", false)]
    [InlineData("\u001b[91m\u001b[39m", false)]
    [InlineData("\u001b[91m\u001b[32m", false)]
    [InlineData("\u001b[31m\u001b[38;5;31m", false)]
    [InlineData("\u001b[31;48;2;0;0;31m", true)]
    public void FollowsARedForeground(string output, bool red)
    {
        // In "31;48;2;0;0;31", 31 sets red. 48 followed by "2" skips the four parameters 2;0;0;31,
        // so the last 31 is never read as a code and red stays.
        var parser = new AnsiParser();
        Feed(parser, output);
        Assert.Equal(red, parser.IsRed);
    }
}
