/*
 * Drives the installer's command-line modes and engine calls against a fresh temporary root per
 * test, deleted again on Dispose. Zip builds packages whose entries hold their own path as text
 * and can carry a Unix mode in the external attributes. Run captures the standard error text of
 * Program.Main. The other tests create folders, ledgers and markers by hand and check what the
 * engine keeps, rewrites or deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Each job through Program.Main or the InstallEngine calls the program makes, on temporary folders
/// and packages made here. Made packages never match the pins, so the jobs are followed to that refusal.
/// </summary>
public class InstallTests : IDisposable {
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own uniquely named root and
    /// shares no files with the others.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The current version's folder, where the component ledger and the release marker are written.
    /// </summary>
    readonly string final;

    public InstallTests() { Directory.CreateDirectory(root); final = Path.Combine(root, "versions", InstallEngine.Version); }
    public void Dispose() { Directory.Delete(root, true); }

    string Zip(string name, int mode, params string[] entries) {
        string path = Path.Combine(root, name);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) foreach (string entry in entries) {
            ZipArchiveEntry item = zip.CreateEntry(entry);
            // The upper 16 bits of ExternalAttributes hold the Unix mode, so 0xA1FF (symbolic
            // link, permissions 0777) marks an entry as a link.
            item.ExternalAttributes = mode << 16;
            // Each entry's content is its own path, which lets later checks confirm where an entry
            // was extracted.
            using (StreamWriter writer = new StreamWriter(item.Open())) writer.Write(entry);
        }
        return path;
    }
    string BasePackage(string name) { return Zip(name, 0, "local_tool/local_tool.exe", "local_tool/code/local_tool.py", "local_tool/code/version.json"); }

    // Command-line modes answer on stderr with exit code 1.
    static string Run(params string[] args) {
        // Console.Error is swapped out and put back in finally, so a failed assertion does not
        // leave later tests writing into this buffer.
        TextWriter previous = Console.Error;
        StringWriter error = new StringWriter();
        Console.SetError(error);
        try { Assert.Equal(1, Program.Main(args)); } finally { Console.SetError(previous); }
        // Trim drops the newline after the message, so tests compare the bare text.
        return error.ToString().Trim();
    }

    [Fact]
    public void VerifyPackageRefusesAPackageThatIsNotThePinnedRelease() {
        Assert.Equal("安装文件校验未通过，请重新下载。", Run("--verify-package", BasePackage("base.zip"), Path.Combine(root, "target")));
        // A refused package must not leave its target folder behind.
        Assert.False(Directory.Exists(Path.Combine(root, "target")));
    }

    [Fact]
    public void VerifyComponentsRefusesUnpinnedPackagesAndLeavesNoStaging() {
        string cache = Path.Combine(root, "cache");
        Directory.CreateDirectory(cache);
        // The same base package is copied in under every component's package name.
        foreach (string component in InstallEngine.Components) File.Copy(BasePackage(component), Path.Combine(cache, InstallEngine.Package(component)));
        string installBase = Path.Combine(root, "install");
        Assert.Equal("组件文件校验失败，请重新下载。", Run("--verify-components", installBase, cache, "translation,video"));
        // The versions folder exists but is empty, so the refusal removed its staging folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(installBase, "versions")));
    }

    [Fact]
    public void UpgradeNeedsAnExistingInstall() { Assert.Equal("找不到已有工具箱安装。", Run("--upgrade-installed", BasePackage("base.zip"))); }

    /// <summary>
    /// The cases cover an entry outside local_tool, a parent step, a segment ending in a dot or a
    /// space, a drive colon, and a symbolic link.
    /// </summary>
    [Theory]
    [InlineData("other/local_tool.exe", 0)]
    [InlineData("local_tool/../local_tool.exe", 0)]
    [InlineData("local_tool/code./x", 0)]
    [InlineData("local_tool/code /x", 0)]
    [InlineData("local_tool/c:x", 0)]
    [InlineData("local_tool/link", 0xA1FF)]
    public void ExtractRefusesUnsafeEntries(string entry, int mode) {
        string zip = Zip("bad.zip", mode, entry);
        Assert.Equal("安装文件路径异常。", Assert.Throws<InvalidDataException>(() => InstallEngine.Extract(zip, Path.Combine(root, "staging"), false)).Message);
    }

    [Fact]
    public void ExtractChecksBaseFilesAndRefusesDuplicates() {
        string staging = Path.Combine(root, "staging");
        // The local_tool/ prefix is stripped, so code/version.json lands directly under staging.
        InstallEngine.Extract(BasePackage("base.zip"), staging);
        Assert.Equal("local_tool/code/version.json", File.ReadAllText(Path.Combine(staging, "code", "version.json")));
        Assert.Equal("安装文件不完整。", Assert.Throws<InvalidDataException>(() => InstallEngine.Extract(Zip("part.zip", 0, "local_tool/local_tool.exe"), Path.Combine(root, "other"))).Message);
        // A component file that lands on a base file throws rather than replacing it.
        Assert.Throws<IOException>(() => InstallEngine.Extract(Zip("clash.zip", 0, "local_tool/local_tool.exe"), staging, false));
    }

    [Fact]
    public void InstallComponentsRefusesBadSelectionsAndUnconfirmedFolders() {
        Assert.Equal("请选择要安装的组件。", Assert.Throws<IOException>(() => InstallEngine.InstallComponents(root, root, new string[0], CancellationToken.None)).Message);
        // "base" is not an optional component, so it counts as an empty selection.
        Assert.Equal("请选择要安装的组件。", Assert.Throws<IOException>(() => InstallEngine.InstallComponents(root, root, new[] { "base" }, CancellationToken.None)).Message);
        Directory.CreateDirectory(final);
        File.WriteAllText(Path.Combine(final, ".evneria-components"), "video");
        // A ledger with no .evneria-release marker beside it is not trusted.
        Assert.Equal("已有安装状态无法确认。", Assert.Throws<IOException>(() => InstallEngine.InstallComponents(root, root, new[] { "video" }, CancellationToken.None)).Message);
    }

    [Fact]
    public void LedgerKeepsOptionalIdsAndRecordedComponentsNeedNoPackage() {
        Assert.Empty(InstallEngine.Installed(root));
        Directory.CreateDirectory(final);
        File.WriteAllLines(Path.Combine(final, ".evneria-components"), new[] { "base", "translation", "junk", "video" });
        File.WriteAllText(Path.Combine(final, ".evneria-release"), "marker");
        // Installed keeps only optional ids in ledger order, dropping "base" and unknown lines.
        Assert.Equal(new[] { "translation", "video" }, InstallEngine.Installed(root));
        // Video is already recorded, so nothing is read from the cache folder, which does not
        // exist, and the duplicate request collapses to one.
        Assert.Equal(final, InstallEngine.InstallComponents(root, Path.Combine(root, "empty-cache"), new[] { "video", "video" }, CancellationToken.None));
        // The rewritten ledger holds only the optional ids, each once.
        Assert.Equal(new[] { "translation", "video" }, File.ReadAllLines(Path.Combine(final, ".evneria-components")));
    }

    [Fact]
    public void LauncherWritesUtf16ScriptWithEscapedQuotes() {
        string script = File.ReadAllText(InstallEngine.Launcher(root, Path.Combine(root, "say \"hi\"")), Encoding.Unicode);
        // FF FE is the UTF-16 little-endian byte order mark.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(Path.Combine(root, "start.vbs")).Take(2));
        // VBScript doubles each quote inside a string literal.
        Assert.Contains("shell.CurrentDirectory = \"" + Path.Combine(root, "say \"\"hi\"\"") + "\"", script);
        // A launch with no arguments also adds --background.
        Assert.Contains("command = command & \" --console\"\r\nIf WScript.Arguments.Count = 0 Then command = command & \" --background\"", script);
    }

    [Fact]
    public void RemoveInstalledFilesDeletesOnlyOwnedVersionsAndDownloads() {
        // Only the version folder with a release marker is deleted; the unmarked version and the
        // staging folder stay.
        string owned = Path.Combine(root, "versions", "2026.1.1.1"), unknown = Path.Combine(root, "versions", "2026.1.1.2"), staging = Path.Combine(root, "versions", "install-x");
        foreach (string folder in new[] { owned, unknown, staging }) Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(owned, ".evneria-release"), "marker");
        string downloads = Path.Combine(root, "downloads");
        Directory.CreateDirectory(downloads);
        string[] removed = { InstallEngine.Package("video"), InstallEngine.Package("base") + ".part", "2026.11.17.zip" };
        string[] kept = { "evneria-toolbox-other-2026.11.17.1.zip", "notes.txt" };
        foreach (string file in removed.Concat(kept)) File.WriteAllText(Path.Combine(downloads, file), "");
        File.WriteAllText(Path.Combine(root, "settings.json"), "{}");
        InstallEngine.RemoveInstalledFiles(root);
        Assert.False(Directory.Exists(owned));
        Assert.True(Directory.Exists(unknown) && Directory.Exists(staging) && File.Exists(Path.Combine(root, "settings.json")));
        // Both lists are sorted because GetFiles returns no fixed order.
        Assert.Equal(kept.OrderBy(name => name), Directory.GetFiles(downloads).Select(Path.GetFileName).OrderBy(name => name));
    }
}
