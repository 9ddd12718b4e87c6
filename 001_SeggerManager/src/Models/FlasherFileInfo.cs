using SeggerManager.Models.Interfaces;

namespace SeggerManager.Models;

/// <summary>
/// Auxiliary class to wrap file type file system elements.
/// </summary>
/// <param name="Path">Path, either relative or absolute, depends on used communication message.</param>
/// <param name="ByteSize">File size.</param>
public record FlasherFileInfo(string Path, int ByteSize) : IFlasherElementInfo
{
    /// <summary>
    /// Files always report true; ByteSize is kept as given, with no range check.
    /// </summary>
    public bool IsFile => true;
}
