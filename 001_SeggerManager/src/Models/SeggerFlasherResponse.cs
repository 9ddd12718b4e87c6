/*
 * Parses a flasher reply made of earlier lines and a final line starting with OK or STATUS. The
 * constructor uses ResponseDataLocation to decide which part counts as the reply's data and files
 * the rest as informative text. The final line is trimmed and checked against the expected prefix.
 * What follows is then either split on colons into groups or taken as one trailing value.
 * IsLastLine can tell a caller which line ends a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeggerManager.Enums;

namespace SeggerManager.Models;

public class SeggerFlasherResponse
{
    public const char   _groupSeparator   = ':';
    public const string _simpleOKResponse = "OK";
    public const string _statusResponse   = "STATUS";

    public SeggerResponseType ResponseType { get; }

    public IReadOnlyList<string> InformativeData { get; }

    public IReadOnlyList<string> ResponseData { get; }

    public ResponseDataLocation ResponseDataLocation { get; }

    /// <summary>
    /// False only when no data values were found; ResponseData is never null after construction.
    /// </summary>
    public bool HasResponseData => ResponseData?.Any() ?? false;

    public SeggerFlasherResponse(string                  lastLineMessage, IReadOnlyList<string> firstLines,
                                 SeggerResponseType      expectedResponseType,
                                 ResponseDataLocation responseDataLocation = ResponseDataLocation.GroupedInLastMessage)
    {
        if (string.IsNullOrWhiteSpace(lastLineMessage))
        {
            throw new ArgumentException($"'{nameof(lastLineMessage)}' cannot be null or whitespace.", nameof(lastLineMessage));
        }

        ResponseType         = expectedResponseType;
        ResponseDataLocation = responseDataLocation;

        switch (responseDataLocation)
        {
            // The data sits in the earlier lines, so whatever follows the prefix on the last line
            // is informative and need not be colon-grouped.
            case ResponseDataLocation.FirstLines:
                ResponseData    = firstLines ?? new List<string>();
                InformativeData = GetLastLineDataList(lastLineMessage, expectedResponseType, true);
                break;
            // The data must follow the prefix as colon groups; a bare value such as "OK 5" throws.
            case ResponseDataLocation.GroupedInLastMessage:
                ResponseData    = GetLastLineDataList(lastLineMessage, expectedResponseType, false);
                InformativeData = firstLines                                              ?? new List<string>();
                break;
            // No data is expected: the earlier lines come first, then the last-line values, all
            // informative.
            case ResponseDataLocation.None:
                ResponseData    = new List<string>();
                InformativeData = GenerateAllInformativeList(lastLineMessage, firstLines, expectedResponseType);
                break;
            default:
                throw new InvalidOperationException($"Data to extract location type {responseDataLocation} is not recognized.");
        }
    }

    private static IReadOnlyList<string> GenerateAllInformativeList(string             lastLineMessage, IReadOnlyList<string> firstMessages,
                                                                           SeggerResponseType expectedResponseType)
    {
        var informativeData = new List<string>();

        if (firstMessages != null)
        {
            informativeData.AddRange(firstMessages);
        }

        var lastLineData = GetLastLineDataList(lastLineMessage, expectedResponseType, true);

        if (lastLineData != null)
        {
            informativeData.AddRange(lastLineData);
        }

        return informativeData;
    }

    private static IReadOnlyList<string> GetLastLineDataList(string lineRead, SeggerResponseType expectedResponseType, bool isNonGroupedDataAllowed)
    {
        if (string.IsNullOrWhiteSpace(lineRead))
        {
            throw new ArgumentException($"'{nameof(lineRead)}' cannot be null or whitespace.", nameof(lineRead));
        }

        lineRead = lineRead.Trim();

        var prefixResponse = GetPrefixToMatch(expectedResponseType);

        if (!lineRead.StartsWith(prefixResponse))
        {
            throw new InvalidOperationException($"Last line message does not contain expected response type '{prefixResponse}'.");
        }

        // A line that is exactly "OK" or "STATUS" carries no values.
        if (lineRead.Length == prefixResponse.Length)
        {
            return Enumerable.Empty<string>().ToArray();            //No further data was read.
        }

        // Only a colon right after the prefix marks grouped data; "OK 1:2" is handled as the
        // single ungrouped value "1:2".
        if (lineRead[prefixResponse.Length].Equals(_groupSeparator))
        {
            var groupedResponseData = lineRead.Split(_groupSeparator);

            if (groupedResponseData.Length == 1)
            {
                throw new InvalidOperationException($"Command expected more at least two groups in response. Actual groups: {groupedResponseData.Length}.");
            }

            // The whole line is split and its first piece, the prefix, is dropped: "OK:12:AB"
            // gives ["12", "AB"], and "OK:" gives one empty string.
            return groupedResponseData[1..];
        }

        // Takes the text after the prefix, so "OK 5 " becomes "5"; the prefix test is a plain
        // StartsWith, so "OKAY" leaves "AY".
        var unGroupedResponseData = lineRead[prefixResponse.Length..].Trim();

        if (string.IsNullOrWhiteSpace(unGroupedResponseData))        //Last ok is probably followed by whitespaces. Remove them from processing.
        {
            return Enumerable.Empty<string>().ToArray();            //No further data was read.
        }

        if (!isNonGroupedDataAllowed)
        {
            throw new InvalidOperationException(
                $"Data is required to be grouped using {_groupSeparator} in last line read but {lineRead} was returned.");
        }

        return new List<string> { unGroupedResponseData };
    }

    private static string GetPrefixToMatch(SeggerResponseType expectedResponseType)
    {
        return expectedResponseType switch
        {
            SeggerResponseType.OK     => _simpleOKResponse,
            SeggerResponseType.Status => _statusResponse,
            _                         => throw new InvalidOperationException($"Unknown expected response: '{expectedResponseType}'.")
        };
    }

    /// <summary>
    /// Unlike the parser, this does not trim, so a line with spaces before OK is not recognised.
    /// </summary>
    public static bool IsLastLine(string readLine, SeggerResponseType expectedResponseType) =>
        readLine.StartsWith(GetPrefixToMatch(expectedResponseType));

}
