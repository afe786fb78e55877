namespace PixelMark.SetupHost;

/// <summary>
/// Silent installs for a store: the exit code tells the store what happened, and the log in the
/// temp folder tells why.
/// </summary>
internal static class StoreSupport
{
    public static bool Silent { get; set; }

    /// <summary>0 installed, 1 any other failure, 2 disk space or a file in use, 3 cancelled
    /// (PixelMark open), 4 payload missing, damaged or unsafe, or the destination refused.</summary>
    public static int ExitCode { get; set; } = 1;

    public static int CodeFor(Exception ex) => ex switch
    {
        InvalidDataException or FileNotFoundException => 4,
        IOException => 2,
        _ => 1,
    };

    public static void Log(string source, string message) =>
        File.AppendAllText(Path.Combine(Path.GetTempPath(), source + "-Setup.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
}
