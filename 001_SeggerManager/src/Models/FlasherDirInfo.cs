using SeggerManager.Models.Interfaces;

namespace SeggerManager.Models;

/// <summary>
/// Auxiliary class to wrap directory type file system elements.
/// </summary>
/// <param name="Path">Path, either relative or absolute, depends on used communication message.</param>
public record FlasherDirInfo(string Path) : IFlasherElementInfo
{
    /// <summary>
    /// Directories always report false, which sorts them after files in
    /// FlasherFileInfoList.ToString.
    /// </summary>
    public bool IsFile => false;
}
