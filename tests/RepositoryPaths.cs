namespace SeggerManager.UnitTests;

/// <summary>The repository and the build configuration, seen from the test output folder (tests/bin/&lt;configuration&gt;/net10.0).</summary>
internal static class RepositoryPaths
{
    public static string Root { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    public static string Configuration { get; } = Path.GetFileName(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")));

    /// <summary>The build output folder of a project of the repository, e.g. "stubs/OpenOcd".</summary>
    public static string BuildOutput(string project) => Path.Combine(Root, project, "bin", Configuration, "net10.0");
}
