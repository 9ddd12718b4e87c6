/*
 * Feeds the same last line and earlier lines to both response classes. It checks that they split
 * them alike into response data and informative data, or throw the same exception type. A row
 * whose expected data ends in 'Exception' names that exception type.
 */
using SeggerManager.Enums;
using SeggerManager.Models;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

public class ResponseParsingTests
{
    /// <summary>
    /// Both response classes parse the last line and the data lines before it alike; lists are
    /// written joined by '|'.
    /// </summary>
    [Theory]
    [InlineData("OK:3:414243", "", "OK", "GroupedInLastMessage", "3|414243", "")]
    [InlineData(" OK::x ", "note", "OK", "GroupedInLastMessage", "|x", "note")]
    [InlineData("STATUS:READY", "", "Status", "GroupedInLastMessage", "READY", "")]
    [InlineData("OK", "A.CFG Size: 16|IDEA (DIR)", "OK", "FirstLines", "A.CFG Size: 16|IDEA (DIR)", "")]
    [InlineData("OK Selected", "line", "OK", "None", "", "line|Selected")]
    [InlineData("OK Selected", "", "OK", "GroupedInLastMessage", "InvalidOperationException", "")]
    [InlineData("STATUS:READY", "", "OK", "GroupedInLastMessage", "InvalidOperationException", "")]
    [InlineData("  ", "", "OK", "None", "ArgumentException", "")]
    public void LastLineAndDataLines_AreSplitByLocation(string lastLine, string firstLines, string type, string location, string data, string informative)
    {
        // In row one 'OK:3:414243' yields the fields 3 and 414243; row two shows trimming, an
        // empty field and an earlier line kept as informative. With location None the trailing
        // 'Selected' joins the earlier lines as informative.
        string[] first = firstLines.Length == 0 ? [] : firstLines.Split('|');
        Func<object>[] parsers =
        [
            () => new FlasherProXLResponse(lastLine, first, Enum.Parse<FlasherProXLResponseType>(type), Enum.Parse<FlasherProXLResponseDataLocation>(location)),
            () => new SeggerFlasherResponse(lastLine, first, Enum.Parse<SeggerResponseType>(type), Enum.Parse<ResponseDataLocation>(location)),
        ];
        foreach (var parse in parsers)
        {
            if (data.EndsWith("Exception"))
            {
                Assert.Equal(data, Assert.ThrowsAny<Exception>(parse).GetType().Name);
                continue;
            }
            dynamic response = parse();
            Assert.Equal(data, string.Join('|', (IEnumerable<string>)response.ResponseData));
            Assert.Equal(informative, string.Join('|', (IEnumerable<string>)response.InformativeData));
        }
    }
}
