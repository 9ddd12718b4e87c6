using SeggerManager.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SeggerManager.Models;

/// <summary>
/// This class is used for unifying the storing format of the file system information, whether is a file or a directory, and
/// of responses from multiple commands.
/// <br />
/// The <see cref="FlasherFileInfoList"/> may contain elements with the following <see cref="IFlasherElementInfo.Path"/>s:
/// <list type="bullet">
///     <item>No duplicate paths are allowed.</item>
///     <item>Elements are NEVER returned with root indicator ('\\'). All directory paths (custom or root based) are returned using backslash-separator pattern. e.g.: Directory\\subdirectory</item>
///     <item>Directories that have no path pattern should be interpreted as root-directory. e.g.: subdirectory will always be interpreted as Directory\\subdirectory</item>
/// </list>
/// </summary>
public class FlasherFileInfoList
{
    /// <summary>
    /// Keys are upper-cased paths, so lookups ignore case, e.g. "Dir\\a.bin" and "DIR\\A.BIN"
    /// collide.
    /// </summary>
    private readonly Dictionary<string, IFlasherElementInfo> _fileDictionary;

    /// <summary>
    /// The number of filesystem elements registered in this instance.
    /// </summary>
    public int Count => _fileDictionary.Count;
        
    /// <summary>
    /// Default constructor for <see cref="FlasherFileInfoList"/>.
    /// </summary>
    public FlasherFileInfoList()
    {
        // Starts empty; Count is then 0 and ToString returns an empty string.
        _fileDictionary = [];
    }

    /// <summary>
    /// Adds an element to the file info list.
    /// </summary>
    /// <param name="element">The <see cref="IFlasherElementInfo"/> to add. Cannot be null.</param>
    public void AddFile(IFlasherElementInfo element)
    {
        if(element is null) throw new ArgumentNullException(nameof(element));

        // Upper-casing uses the current culture, so the same rule must be used in
        // ContainsFileOrDirectory.
        var elementKey = element.Path.ToUpper();
        // A whitespace or empty path throws ArgumentException here before the duplicate check.
        if (ContainsFileOrDirectory(element.Path))
            throw new InvalidOperationException($"File with path '{elementKey}' is already registered in file info.");

        // The element keeps its original casing; only the key is upper-cased.
        _fileDictionary.Add(elementKey, element);
    }

    /// <summary>
    /// Checks if there are any files containing the given file-path contained.
    /// </summary>
    public bool ContainsFileOrDirectory(string filepath)
    {
        if (string.IsNullOrWhiteSpace(filepath)) throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));

        // Exact match on the full path only; no prefix or directory containment check.
        return _fileDictionary.ContainsKey(filepath.ToUpper());
    }

    /// <summary>
    /// Returns a list of all registered elements in this instance.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();

        var index = 0;
        // Files first, then directories, each ordered by path with the default string comparer.
        foreach (var element in _fileDictionary.Values.OrderByDescending(s => s.IsFile).ThenBy(s => s.Path))
        {
            // Numbering starts at 1, e.g. "1 a.bin", "2 Dir (DIR)".
            stringBuilder.AppendLine($"{++index} {element.Path}{(element.IsFile ? string.Empty : " (DIR)")}");
        }

        return stringBuilder.ToString();
    }
}
