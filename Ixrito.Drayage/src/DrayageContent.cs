namespace Ixrito.Drayage;

/// <summary>Where the carried design contracts sit beside the binary.</summary>
/// <remarks>
/// The JSON contracts are not source: they are the same art the .NET Drawing host
/// draws, carried unchanged so a second host stamps the design rather than
/// inventing one. They ship as contentFiles beside the compiled binary in the
/// nuget, and — this sample not being packaged — beside it in the repo too.
/// </remarks>
public static class DrayageContent
{
    /// <summary>The folder the JSON contracts sit in, beside the binary.</summary>
    public const string Folder = "drayage";

    /// <summary>The full path of a contract beside the binary.</summary>
    public static string PathOf(string name) => Path.Combine(AppContext.BaseDirectory, Folder, name);
}
