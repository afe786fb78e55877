/*
 * Runs the built Setup.exe under Mono in silent mode against payloads each test writes, then
 * checks the exit code, the log, the install folder and the registry. The constructor gives each
 * test its own work folder holding Setup's output without any payload, and clears the per-user
 * Programs folder and uninstall key, so a run starts from nothing. Tests call WritePayload before
 * RunSetup when they want a payload. RunSetup points TMPDIR at the work folder so the log Setup
 * writes to its temp folder lands where Log reads it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace PixelMark.SetupHost.Tests;

/// <summary>
/// Each test starts the built Setup.exe with --silent under Mono, from a folder of its own that
/// holds a copy of Setup's output and the payload the test writes.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PixelMark";
    /// <summary>
    /// Single throws unless the test assembly carries exactly one SetupDir metadata entry.
    /// </summary>
    private static readonly string SetupDir = typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SetupDir").Value!;
    private static readonly string Programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
    private static readonly string InstallDir = Path.Combine(Programs, "PixelMark");
    private readonly string _work = Path.Combine(Path.GetTempPath(), "PixelMark.SetupHost.Tests-" + Guid.NewGuid().ToString("N"));

    public SetupTests()
    {
        Directory.CreateDirectory(_work);
        // Payload files from the build are skipped so that each test decides which payload, if
        // any, Setup finds.
        foreach (var file in Directory.GetFiles(SetupDir).Where(f => !Path.GetFileName(f).StartsWith("PixelMark-Payload")))
            File.Copy(file, Path.Combine(_work, Path.GetFileName(file)));
        // Deleting the whole Programs folder, not just PixelMark, lets AssertNothingInstalled
        // treat any entry there as written by the run.
        if (Directory.Exists(Programs)) Directory.Delete(Programs, true);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    public void Dispose() => Directory.Delete(_work, true);

    private string PayloadPath => Path.Combine(_work, "PixelMark-Payload-1.0.0.zip");

    private string Log => File.ReadAllText(Path.Combine(_work, "PixelMark-Setup.log"));

    /// <summary>Writes the payload zip and its matching .sha256 beside Setup.</summary>
    private void WritePayload(params string[] names)
    {
        using (var zip = ZipFile.Open(PayloadPath, ZipArchiveMode.Create))
            foreach (var name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write("new " + name);
        using var sha = SHA256.Create();
        // Lowercase hex followed by two spaces and the file name is the sha256sum line format.
        var hex = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(PayloadPath))).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(PayloadPath + ".sha256", hex + "  PixelMark-Payload-1.0.0.zip\n");
    }

    private int RunSetup(string exe = "Setup.exe", string args = "--silent")
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(_work, exe)}\" {args}") { WorkingDirectory = _work, UseShellExecute = false };
        start.EnvironmentVariables["TMPDIR"] = _work;
        using var setup = Process.Start(start)!;
        // Two minutes bounds a hung Setup; without it the test would block forever.
        Assert.True(setup.WaitForExit(120_000), "Setup did not exit.");
        return setup.ExitCode;
    }

    private static void AssertNothingInstalled() =>
        Assert.True(!Directory.Exists(Programs) || !Directory.EnumerateFileSystemEntries(Programs).Any(), "Something was written to " + Programs);

    [Fact]
    public void InstallsAVerifiedPayloadWithItsUninstaller()
    {
        WritePayload("PixelMark.exe", "LICENCE.md", "docs/help.txt");

        // The exit code is ignored here; the files on disk are what is checked.
        RunSetup();

        Assert.Equal("new docs/help.txt", File.ReadAllText(Path.Combine(InstallDir, "docs", "help.txt")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "PixelMark.exe")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "PixelMark-Uninstall.exe")));
        // Only PixelMark may appear under Programs, so no stray or temporary folder is left beside
        // it.
        Assert.Equal(new[] { InstallDir }, Directory.GetDirectories(Programs));
    }

    [Theory]
    [InlineData("hash", "SHA-256 check failed")]
    [InlineData("unsafe entry", "Unsafe path found in installer payload.")]
    [InlineData("no PixelMark.exe", "PixelMark.exe is missing.")]
    [InlineData("no payload", "Keep PixelMark-Payload-1.0.0.zip in the same folder")]
    public void RefusesABadPayloadWithExitCode4(string fault, string logged)
    {
        if (fault == "hash") { WritePayload("PixelMark.exe"); File.WriteAllText(PayloadPath + ".sha256", new string('0', 64)); }
        // An entry starting with ../ would resolve outside the install folder once extracted.
        if (fault == "unsafe entry") WritePayload("PixelMark.exe", "../outside.txt");
        if (fault == "no PixelMark.exe") WritePayload("LICENCE.md");

        // Each case in the InlineData rows, including no payload at all, must map to exit code 4
        // and install nothing.
        Assert.Equal(4, RunSetup());

        AssertNothingInstalled();
        Assert.Contains(logged, Log);
    }

    [Fact]
    public void LeavesAnUnregisteredFolderUntouched()
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "notes.txt"), "mine");
        WritePayload("PixelMark.exe");

        // The folder exists but no uninstall key names it, so Setup refuses it with code 4 and the
        // user's file stays as it was.
        Assert.Equal(4, RunSetup());

        Assert.Equal(new[] { Path.Combine(InstallDir, "notes.txt") }, Directory.GetFiles(InstallDir));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(InstallDir, "notes.txt")));
    }

    [Fact]
    public void ReplacesTheRegisteredInstall()
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "PixelMark.exe"), "old");
        File.WriteAllText(Path.Combine(InstallDir, "old.txt"), "old");
        // Registering the folder with PixelMark.exe in it is what lets Setup replace it; old.txt
        // must then disappear.
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("InstallLocation", InstallDir);
        WritePayload("PixelMark.exe");

        RunSetup();

        Assert.Equal("new PixelMark.exe", File.ReadAllText(Path.Combine(InstallDir, "PixelMark.exe")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "old.txt")));
        Assert.Equal(new[] { InstallDir }, Directory.GetDirectories(Programs));
    }

    [Fact]
    public void CancelsWithExitCode3WhilePixelMarkRuns()
    {
        // Any process named PixelMark counts for EnsureAppClosed, so a copy of sleep with that
        // name is enough; silent mode then gives up with code 3 at once.
        File.Copy("/bin/sleep", Path.Combine(_work, "PixelMark"));
        using var app = Process.Start(Path.Combine(_work, "PixelMark"), "120")!;
        try
        {
            WritePayload("PixelMark.exe");

            Assert.Equal(3, RunSetup());

            Assert.Contains("PixelMark is open", Log);
            AssertNothingInstalled();
        }
        finally { app.Kill(); }
    }

    [Fact]
    public void InstallsThePayloadAppendedToSetup()
    {
        WritePayload("PixelMark.exe");
        var setup = File.ReadAllBytes(Path.Combine(_work, "Setup.exe"));
        // With the zip appended, Locate reads the zip's end record at the end of the combined
        // file: a Setup.exe of N bytes plus a zip of Z bytes gives offset N and length Z.
        File.WriteAllBytes(Path.Combine(_work, "PixelMark-Setup.exe"), setup.Concat(File.ReadAllBytes(PayloadPath)).ToArray());
        File.Delete(PayloadPath);

        RunSetup("PixelMark-Setup.exe");

        Assert.Equal("new PixelMark.exe", File.ReadAllText(Path.Combine(InstallDir, "PixelMark.exe")));
        // CopySetupWithoutPayload cuts the Z appended bytes, so the uninstaller is exactly the
        // original N-byte Setup.exe.
        Assert.Equal(setup.Length, new FileInfo(Path.Combine(InstallDir, "PixelMark-Uninstall.exe")).Length);
    }

    [Fact]
    public void UninstallRemovesOnlyARegisteredInstall()
    {
        const string menuKey = @"Software\Classes\Directory\shell\PixelMark";
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PixelMark.lnk");
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "PixelMark.exe"), "app");
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
        File.WriteAllText(shortcut, "link");
        using (var key = Registry.CurrentUser.CreateSubKey(menuKey + @"\command")) key.SetValue("", "PixelMark.exe");
        // Like the installed PixelMark-Uninstall.exe, the uninstaller runs with no DLL beside it.
        Directory.CreateDirectory(Path.Combine(_work, "alone"));
        // Running from a folder outside InstallDir skips the handover to a temp copy, so this
        // process does the removal and returns its code.
        File.Copy(Path.Combine(_work, "Setup.exe"), Path.Combine(_work, "alone", "PixelMark-Uninstall.exe"));

        // Without the uninstall key the install counts as absent: code 1, and the app, shortcut
        // and menu key all survive.
        Assert.Equal(1, RunSetup(@"alone/PixelMark-Uninstall.exe", "--uninstall --silent"));
        Assert.True(File.Exists(Path.Combine(InstallDir, "PixelMark.exe")) && File.Exists(shortcut));
        using (var key = Registry.CurrentUser.OpenSubKey(menuKey)) Assert.NotNull(key);

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("InstallLocation", InstallDir);
        // Once the key names the folder, uninstall deletes the folder, shortcut, menu key and
        // uninstall key.
        Assert.Equal(0, RunSetup(@"alone/PixelMark-Uninstall.exe", "--uninstall --silent"));
        Assert.False(Directory.Exists(InstallDir) || File.Exists(shortcut));
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Null(key);
        using (var key = Registry.CurrentUser.OpenSubKey(menuKey)) Assert.Null(key);
    }
}
