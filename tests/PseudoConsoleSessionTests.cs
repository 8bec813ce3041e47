using VideoGameDiaries.Setup.ConPty;
using Xunit;

namespace VideoGameDiaries.Setup.Tests;

public class PseudoConsoleSessionTests
{
    // The staging folder lies under %TEMP%, which holds a space when the user name does.
    [Theory]
    [InlineData(@"C:\Users\Ann Lee\AppData\Local\Temp\s\x.ps1", @"""C:\Users\Ann Lee\AppData\Local\Temp\s\x.ps1""")]
    [InlineData(@"C:\a b\", @"""C:\a b\\""")]
    [InlineData(@"say ""hi""\", @"""say \""hi\""\\""")]
    [InlineData("", @"""""")]
    [InlineData(@"C:\plain\path", @"C:\plain\path")]
    public void QuotesEachArgumentByTheWindowsRules(string argument, string quoted)
    {
        Assert.Equal("powershell.exe -File " + quoted,
            PseudoConsoleSession.CommandLine("powershell.exe", ["-File", argument]));
    }
}
