using SeggerManager.Enums;

namespace SeggerManager.Models;

/// <summary>
/// FlasherProXL response representation. Multiple formats are possible but only two are iteratively tried:
/// <list type="number">
///     <item><c>RESPONSE_TYPE: ResponseData1: ResponseData2 ... ResponseDataN</c> where this is the type designed for grouping variable length response data elements</item>
///     <item><c>RESPONSE_TYPE ResponseInformativeString</c> where this corresponds to a simple response, e.g.: READ_ONLY OK Successfully set read only.</item>
/// </list>
/// </summary>
public class FlasherProXLResponse
{
    /// <summary>
    /// Used to group last line responses in <see cref="FlasherProXLResponseDataLocation.GroupedInLastMessage"/>.
    /// </summary>
    public const char _groupSeparator = ':';
    /// <summary>
    /// Prefix matching uses StartsWith, so any line beginning with "OK" or "STATUS" counts as the
    /// last line.
    /// </summary>
    public const string _simpleOKResponse = "OK";
    public const string _statusResponse = "STATUS";

    /// <summary>
    /// The type of the response.
    /// </summary>
    public FlasherProXLResponseType ResponseType { get; }

    /// <summary>
    /// Informative data coming from the response.
    /// </summary>
    public IReadOnlyList<string> InformativeData { get; }

    /// <summary>
    /// Response data, if any.
    /// </summary>
    public IReadOnlyList<string>? ResponseData { get; }

    /// <summary>
    /// Specifies the type of data in the <see cref="ResponseData"/> property.
    /// </summary>
    public FlasherProXLResponseDataLocation ResponseDataLocation { get; }

    /// <summary>
    /// Check if there are data included in this response.
    /// </summary>
    public bool HasResponseData => ResponseData is not null && ResponseData.Any();

    /// <summary>
    /// Used when no response data is expected: first lines plus any last-line content all become
    /// informative text.
    /// </summary>
    private static IReadOnlyList<string> GenerateAllInformativeList(string lastLineMessage, IReadOnlyList<string>? firstMessages, FlasherProXLResponseType expectedResponseType)
    {
        var list = new List<string>();

        if (firstMessages != null)
            list.AddRange(firstMessages);

        // Non-grouped text is allowed here, so a plain "OK done" contributes "done".
        var lastLineList = GetLastLineDataList(lastLineMessage, expectedResponseType, true);
        if (lastLineList != null)
            list.AddRange(lastLineList);

        return list;
    }

    /// <summary>
    /// Extracts the data list from the last line message.
    /// </summary>
    /// <param name="lineRead">Line to process.</param>
    /// <param name="expectedResponseType">The expected prefix type so it can be ignored.</param>
    /// <param name="isNonGroupedDataAllowed">If true, allows data to be read from the last line.</param>
    private static IReadOnlyList<string> GetLastLineDataList(string lineRead, FlasherProXLResponseType expectedResponseType, bool isNonGroupedDataAllowed)
    {
        if (string.IsNullOrWhiteSpace(lineRead)) throw new ArgumentException($"'{nameof(lineRead)}' cannot be null or whitespace.", nameof(lineRead));

        lineRead = lineRead.Trim();

        var prefix = GetPrefixToMatch(expectedResponseType);

        // Ordinal-by-default StartsWith on the trimmed line; leading spaces are already removed.
        if (!lineRead.StartsWith(prefix))
            throw new InvalidOperationException($"Last line message does not contain expected response type '{prefix}'.");

        // A bare prefix, e.g. "OK", yields an empty array rather than null.
        if (lineRead.Length == prefix.Length)
            return Enumerable.Empty<string>().ToArray();

        // A separator right after the prefix means grouped data, e.g. "OK:a:b" gives ["a", "b"].
        if (lineRead[prefix.Length].Equals(_groupSeparator))
            return GetResponseGroups(lineRead);

        // Otherwise the rest is one item, e.g. "OK Successfully set" gives "Successfully set".
        var lastResponseData = lineRead[prefix.Length..].Trim();
        if (string.IsNullOrWhiteSpace(lastResponseData))
            return Enumerable.Empty<string>().ToArray();

        // Grouped-data callers reject free text so a plain informative line is not mistaken for
        // data.
        if (!isNonGroupedDataAllowed) throw new InvalidOperationException($"Data is required to be grouped using {_groupSeparator} in last line read but {lineRead} was returned.");

        return [lastResponseData];
    }

    /// <summary>
    /// Extracts the groups from the last line message.
    /// </summary>
    private static string[] GetResponseGroups(string lineRead)
    {
        // Splitting keeps empty groups, e.g. "OK::x" gives ["", "x"].
        var responseGroups = lineRead.Split(_groupSeparator);

        if (responseGroups.Length == 1)
        {
            // Unreachable from GetLastLineDataList, which only calls this when a separator is
            // present.
            throw new InvalidOperationException($"Command expected more at least two groups in response. Actual groups: {responseGroups.Length}.");
        }

        // Drops the first group, which holds the response-type prefix.
        return responseGroups[1..];
    }

    /// <summary>
    /// Retrieves the prefix to match depending on the expected response.
    /// </summary>
    private static string GetPrefixToMatch(FlasherProXLResponseType expectedResponseType)
    {
        // Only OK and Status map to prefixes; other enum values throw here and in every caller.
        return expectedResponseType switch
        {
            FlasherProXLResponseType.OK => _simpleOKResponse,
            FlasherProXLResponseType.Status => _statusResponse,
            _ => throw new InvalidOperationException($"Unknown expected response: '{expectedResponseType}'.")
        };
    }

    /// <summary>
    /// Validates if the given line data is the last line of a group element (either STATUS or OK prefixed).
    /// </summary>
    public static bool IsLastLine(string readLine, FlasherProXLResponseType expectedResponseType)
    {
        // Throws for unsupported response types before the line is inspected.
        var prefix = GetPrefixToMatch(expectedResponseType);

        // No trimming here, unlike the parser, so a line with leading spaces is not recognized as
        // last.
        return readLine.StartsWith(prefix);
    }

    /// <summary>
    /// The last line is parsed according to where the data lives; firstLines may be null and
    /// becomes an empty list.
    /// </summary>
    public FlasherProXLResponse(string lastLineMessage,
                                      IReadOnlyList<string>? firstLines,
                                      FlasherProXLResponseType expectedResponseType,
                                      FlasherProXLResponseDataLocation responseDataLocation = FlasherProXLResponseDataLocation.GroupedInLastMessage)
    {
        if (string.IsNullOrWhiteSpace(lastLineMessage)) throw new ArgumentException($"'{nameof(lastLineMessage)}' cannot be null or whitespace.", nameof(lastLineMessage));

        ResponseType = expectedResponseType;
        ResponseDataLocation = responseDataLocation;

        // Each branch sets both properties and returns, so ResponseData is never null after
        // construction.
        switch (responseDataLocation)
        {
            case FlasherProXLResponseDataLocation.FirstLines:
                {
                    ResponseData = firstLines ?? new List<string>();
                    InformativeData = GetLastLineDataList(lastLineMessage, expectedResponseType, true);
                    return;
                }
            case FlasherProXLResponseDataLocation.GroupedInLastMessage:
                {
                    // Grouped mode requires the separator form; plain text after the prefix
                    // throws.
                    ResponseData = GetLastLineDataList(lastLineMessage!, expectedResponseType, false);
                    InformativeData = firstLines ?? new List<string>();
                    return;
                }
            case FlasherProXLResponseDataLocation.None:
                {
                    ResponseData = new List<string>();
                    InformativeData = GenerateAllInformativeList(lastLineMessage!, firstLines, expectedResponseType);
                    return;
                }
            default: throw new InvalidOperationException($"Data to extract location type {responseDataLocation} is not recognized.");
        }
    }
}
