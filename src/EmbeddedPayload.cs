namespace PixelMark.SetupHost;

/// <summary>
/// The payload zip may be appended to Setup.exe itself
/// (cat Setup.exe PixelMark-Payload-1.0.0.zip > PixelMark-Setup.exe).
/// </summary>
internal static class EmbeddedPayload
{
    // Application.ExecutablePath is Setup.exe itself; under Mono Environment.ProcessPath is the
    // mono binary.
    private static string SetupPath => Application.ExecutablePath;

    /// <summary>
    /// A zip without a comment ends with its 22-byte end record; the central directory's offset
    /// and size in it give the zip's length, e.g. offset 900 and size 78 give 1000 bytes.
    /// </summary>
    public static (long Offset, long Length)? Locate()
    {
        using var exe = File.OpenRead(SetupPath);
        if (exe.Length < 22) return null;
        var end = new byte[22];
        exe.Position = exe.Length - 22;
        if (exe.Read(end, 0, 22) != 22 || BitConverter.ToUInt32(end, 0) != 0x06054b50) return null;
        var length = BitConverter.ToUInt32(end, 16) + (long)BitConverter.ToUInt32(end, 12) + 22;
        return length <= exe.Length ? (exe.Length - length, length) : null;
    }

    public static Stream Open()
    {
        var (offset, length) = Locate() ?? throw new FileNotFoundException("No installer payload is appended to Setup.", SetupPath);
        using var exe = File.OpenRead(SetupPath);
        exe.Position = offset;
        var bytes = new byte[length];
        for (int done = 0, read; done < length; done += read)
            if ((read = exe.Read(bytes, done, bytes.Length - done)) == 0) throw new EndOfStreamException();
        return new MemoryStream(bytes, false);
    }

    public static void CopySetupWithoutPayload(string path)
    {
        var length = new FileInfo(SetupPath).Length - (Locate()?.Length ?? 0);
        File.Copy(SetupPath, path, true);
        using var copy = new FileStream(path, FileMode.Open, FileAccess.Write);
        copy.SetLength(length);
    }
}
