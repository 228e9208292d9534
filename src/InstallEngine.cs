/*
 * Installs, registers and removes a per-user Windows desktop tool under a local-app-data folder,
 * with each release unpacked into versions\<Version>. Packages are checked against pinned sizes
 * and SHA-256 hashes, unpacked into a random install-* staging folder, and only then moved into
 * place, so a failed or cancelled run leaves the version folder absent or unchanged. A
 * .evneria-release marker file identifies version folders this code owns, and a components ledger
 * lists the optional parts added. Register writes the ownership marker, VBScript launchers,
 * shortcuts, a URL protocol and an uninstall entry. Uninstall checks that marker, stops only
 * processes running from owned version folders, and deletes only what Register and the installers
 * created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

public static class InstallEngine {
    public const string Version = "2026.11.17.1";
    public const string Hash = "10b8deff593ebe647506b936070dc9e75817bae59bce392313352af3f4375008";
    public const long Size = 33730238;
    public static readonly string[] Components = new string[] { "base", "translation", "video" };
    /// <summary>
    /// Entries follow the order of Components and each is "size:hash". The first entry repeats Size
    /// and Hash, so the release marker written by Install and by InstallComponents holds the same
    /// value.
    /// </summary>
    public const string ComponentPins = "33730238:10b8deff593ebe647506b936070dc9e75817bae59bce392313352af3f4375008;21762:bc151e3adf358dd8bfe05342ce3052b46905b58f89cf91aec1cec88fcc8a20d5;518436786:5f14b1b7faadd1b6ca48edec42abf81c452d715f48ee654dede78151efd933be";
    /// <summary>
    /// Used as the name of the Start-menu group and of the startup shortcut file.
    /// </summary>
    public const string Product = "晨帆外贸工具箱";

    /// <summary>
    /// With the ComponentPins shown this is always true, which selects the background/console
    /// launcher script in Launcher.
    /// </summary>
    public static bool Modular { get { return ComponentPins.Length > 0; } }
    /// <summary>
    /// For "video" this gives evneria-toolbox-video-2026.11.17.1.zip.
    /// </summary>
    public static string Package(string component) { return "evneria-toolbox-" + component + "-" + Version + ".zip"; }
    /// <summary>
    /// Looks up the component's position in Components and takes the matching ledger entry. A name
    /// not in Components gives index -1, so the array access throws.
    /// </summary>
    static string[] Pin(string component) {
        return ComponentPins.Split(';')[Array.IndexOf(Components, component)].Split(':');
    }
    public static long ComponentSize(string component) { return long.Parse(Pin(component)[0]); }
    public static bool ValidComponent(string file, string component) {
        return File.Exists(file) && new FileInfo(file).Length == ComponentSize(component) && HashOf(file) == Pin(component)[1];
    }
    public static string[] Installed(string installBase) {
        string path = Path.Combine(installBase, "versions", Version, ".evneria-components");
        if (!File.Exists(path)) return new string[0];
        // Only optional component ids are returned. "base" and any other lines are dropped, and a
        // missing ledger counts as nothing installed.
        return File.ReadAllLines(path).Where(delegate(string id) { return id == "translation" || id == "video"; }).ToArray();
    }
    public static string Base { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvneriaToolbox"); } }
    /// <summary>
    /// Hex is lowercased with the dashes removed so that it compares directly with the pinned
    /// strings.
    /// </summary>
    public static string HashOf(string file) { using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The size is compared first, so a wrong-sized file is rejected without reading it all for the
    /// hash.
    /// </summary>
    public static void Verify(string file) { if (new FileInfo(file).Length != Size || HashOf(file) != Hash) throw new InvalidDataException("安装文件校验未通过，请重新下载。"); }

    /// <summary>
    /// Every entry must sit under local_tool/ in the archive, and it lands in staging with that
    /// prefix removed. requireBase is false for optional components, which do not carry the
    /// executable.
    /// </summary>
    public static void Extract(string zip, string staging, bool requireBase = true) {
        string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(zip)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string name = entry.FullName.Replace('\\', '/');
                // The top four bits of the Unix mode are kept from the high 16 attribute bits, and
                // 0xA000 there marks a symbolic link. Colons are refused so that no drive or
                // stream syntax gets into the path.
                if (!name.StartsWith("local_tool/", StringComparison.Ordinal) || name.IndexOf(':') >= 0 || (entry.ExternalAttributes >> 16 & 0xf000) == 0xa000) throw new InvalidDataException("安装文件路径异常。");
                string relative = name.Substring("local_tool/".Length);
                // Windows trims trailing dots and spaces, so such segments could resolve to a
                // different name than the one checked.
                foreach (string part in relative.Split('/')) if (part == ".." || part.EndsWith(".") || part.EndsWith(" ")) throw new InvalidDataException("安装文件路径异常。");
                string destination = Path.GetFullPath(Path.Combine(staging, relative.Replace('/', Path.DirectorySeparatorChar)));
                // After normalising, the target must be the staging root itself (an entry of just
                // "local_tool/") or lie inside it.
                if (destination != Path.GetFullPath(staging) && !destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装文件路径异常。");
                // The overwrite flag is false, so two entries that map to the same file make the
                // extract throw.
                if (name.EndsWith("/")) Directory.CreateDirectory(destination); else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination, false); }
            }
        }
        if (requireBase) foreach (string required in new string[] { "local_tool.exe", "code/local_tool.py", "code/version.json" }) if (!File.Exists(Path.Combine(staging, required))) throw new InvalidDataException("安装文件不完整。");
    }

    /// <summary>
    /// Adds optional components to the current version. It installs base too when the version
    /// folder is absent. Packages are read from cache under their Package names and must match
    /// their pins.
    /// </summary>
    public static string InstallComponents(string installBase, string cache, string[] selected, CancellationToken cancellation) {
        if (selected.Length == 0 || selected.Any(delegate(string id) { return id != "translation" && id != "video"; })) throw new IOException("请选择要安装的组件。");
        string versions = Path.Combine(installBase, "versions");
        Directory.CreateDirectory(versions);
        string final = Path.Combine(versions, Version);
        string ledger = Path.Combine(final, ".evneria-components");
        string[] existing = Installed(installBase);
        bool exists = Directory.Exists(final);
        // An existing folder without both ledger and release marker may be a half-finished or
        // foreign install, so it is refused rather than merged.
        if (exists && (!File.Exists(ledger) || !File.Exists(Path.Combine(final, ".evneria-release")))) throw new IOException("已有安装状态无法确认。");
        string staging = Path.Combine(versions, "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        List<string> moved = new List<string>();
        try {
            // Base always comes first. On a fresh install it goes into the empty staging folder,
            // so the required-file check runs before components add files.
            foreach (string component in new string[] { "base" }.Concat(selected).Distinct()) {
                // Example: existing {translation}, selected {video}. Base and translation are
                // skipped, only video is extracted, and the ledger becomes {translation, video}.
                if (exists && (component == "base" || existing.Contains(component))) continue;
                cancellation.ThrowIfCancellationRequested();
                string package = Path.Combine(cache, Package(component));
                if (!ValidComponent(package, component)) throw new InvalidDataException("组件文件校验失败，请重新下载。");
                Extract(package, staging, component == "base");
            }
            cancellation.ThrowIfCancellationRequested();
            string[] all = existing.Concat(selected).Distinct().ToArray();
            // A fresh install is published by one directory move after the ledger and marker are
            // written, so the version folder never appears half-populated.
            if (!exists) {
                File.WriteAllLines(Path.Combine(staging, ".evneria-components"), all);
                File.WriteAllText(Path.Combine(staging, ".evneria-release"), Pin("base")[1]);
                Directory.Move(staging, final);
            } else {
                // File.Move fails if the target exists, so a component cannot overwrite files
                // already in the version folder.
                foreach (string source in Directory.GetFiles(staging, "*", SearchOption.AllDirectories)) {
                    string destination = Path.Combine(final, source.Substring(staging.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Move(source, destination);
                    moved.Add(destination);
                }
                string next = Path.Combine(staging, "components.next");
                File.WriteAllLines(next, all);
                // The ledger is swapped in only after every file has moved. The backup goes into
                // staging and is removed with it.
                File.Replace(next, ledger, Path.Combine(staging, "components.previous"));
            }
            return final;
        } catch {
            // Only files moved into the live folder are rolled back. Directories created for them
            // stay.
            foreach (string file in moved) File.Delete(file);
            throw;
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Installs from a single full package, checked against Size and Hash, that must contain the
    /// base files.
    /// </summary>
    public static string Install(string zip, string installBase, Action<string> progress) {
        Verify(zip);
        Directory.CreateDirectory(installBase);
        string versions = Path.Combine(installBase, "versions");
        Directory.CreateDirectory(versions);
        string staging = Path.Combine(versions, "install-" + Guid.NewGuid().ToString("N"));
        string final = Path.Combine(versions, Version);
        if (Directory.Exists(final)) {
            // Rerunning for a completed install of the same hash returns the existing folder. Any
            // other content there is left untouched and reported.
            if (File.Exists(Path.Combine(final, ".evneria-release")) && File.ReadAllText(Path.Combine(final, ".evneria-release")) == Hash && File.Exists(Path.Combine(final, "local_tool.exe"))) return final;
            throw new IOException("发现未完成的同版本安装，请联系支持处理；已有资料不会被覆盖。");
        }
        Directory.CreateDirectory(staging);
        try {
            progress("正在安装，请稍候…");
            Extract(zip, staging, true);
            File.WriteAllText(Path.Combine(staging, ".evneria-release"), Hash);
            Directory.Move(staging, final);
            return final;
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding. Window style 7 opens the target
    /// minimized.
    /// </summary>
    public static void Shortcut(string path, string exe, string args, string working, string icon) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = exe; link.Arguments = args; link.WorkingDirectory = working; link.IconLocation = icon + ",0"; link.WindowStyle = 7; link.Save();
    }
    /// <summary>
    /// Writes start.vbs, which sets a process variable, switches into the version folder and runs
    /// the executable hidden without waiting.
    /// </summary>
    public static string Launcher(string installBase, string target) {
        string launcher = Path.Combine(installBase, "start.vbs");
        string app = Path.Combine(target, "local_tool.exe");
        // When Modular, every run gets --console, and a run without script arguments, such as the
        // startup shortcut, also gets --background. Otherwise any argument adds --show-settings.
        string selectedMode = Modular ? "command = command & \" --console\"\r\nIf WScript.Arguments.Count = 0 Then command = command & \" --background\"\r\n" : "If WScript.Arguments.Count > 0 Then command = command & \" --show-settings\"\r\n";
        // Double quotes are doubled to escape them inside VBScript string literals. Chr(34) wraps
        // the executable path so that spaces survive.
        string command = "Set shell = CreateObject(\"WScript.Shell\")\r\nshell.Environment(\"PROCESS\")(\"EVNERIA_LOCAL_NO_SHORTCUT\") = \"1\"\r\nshell.CurrentDirectory = \"" + target.Replace("\"", "\"\"") + "\"\r\ncommand = Chr(34) & \"" + app.Replace("\"", "\"\"") + "\" & Chr(34)\r\n" + selectedMode + "shell.Run command, 0, False\r\n";
        // UTF-16 with a byte-order mark keeps non-ASCII install paths readable to wscript.
        File.WriteAllText(launcher, command, System.Text.Encoding.Unicode);
        return launcher;
    }
    public static void Startup(string startupFolder, string script, bool enabled, string icon = null) {
        string startup = Path.Combine(startupFolder, Product + ".lnk");
        // The shortcut runs wscript with the quoted script path. Disabling deletes the shortcut
        // and ignores script and icon, which is why Uninstall passes an empty script.
        if (enabled) Shortcut(startup, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"), "\"" + script + "\"", Path.GetDirectoryName(script), icon);
        else if (File.Exists(startup)) File.Delete(startup);
    }
    public static void Register(string installBase, string target, bool autoStart, bool desktop) {
        // Mark ownership before any shortcut is created so uninstall can safely remove user shortcuts.
        File.WriteAllText(Path.Combine(installBase, ".evneria-install-root"), "EvneriaToolbox");
        string launcher = Launcher(installBase, target);
        string translateLauncher = Path.Combine(installBase, "translate.vbs");
        // translate.vbs always starts the executable with --console and never with --background.
        File.WriteAllText(translateLauncher, "Set shell = CreateObject(\"WScript.Shell\")\r\nshell.Environment(\"PROCESS\")(\"EVNERIA_LOCAL_NO_SHORTCUT\") = \"1\"\r\nshell.CurrentDirectory = \"" + target.Replace("\"", "\"\"") + "\"\r\nshell.Run Chr(34) & \"" + Path.Combine(target, "local_tool.exe").Replace("\"", "\"\"") + "\" & Chr(34) & \" --console\", 0, False\r\n", System.Text.Encoding.Unicode);
        string icon = Path.Combine(target, "toolbox.ico");
        Startup(Environment.GetFolderPath(Environment.SpecialFolder.Startup), launcher, autoStart, icon);
        // The "show" argument makes the script's argument count nonzero, so these shortcuts never
        // add --background.
        if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "晨帆外贸工具箱.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"), "\"" + launcher + "\" show", installBase, icon);
        string group = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product);
        Shortcut(Path.Combine(group, "晨帆外贸工具箱.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"), "\"" + launcher + "\" show", installBase, icon);
        Shortcut(Path.Combine(group, "账号与工具设置.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"), "\"" + translateLauncher + "\"", installBase, icon);
        // The protocol is registered under the current user's classes, and opening it runs wscript
        // on translate.vbs.
        using (RegistryKey protocol = Registry.CurrentUser.CreateSubKey("Software\\Classes\\ninghaotoolbox")) {
            protocol.SetValue("", "URL:晨帆外贸工具箱"); protocol.SetValue("URL Protocol", "");
            using (RegistryKey command = protocol.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe") + "\" \"" + translateLauncher + "\"");
        }
        string setup = Path.Combine(installBase, "Setup.exe");
        // Uninstall treats the folder holding its own executable as the install base, so the
        // uninstall entry must point at this copy. Copying is skipped when already running from
        // it, because a file cannot be copied onto itself.
        if (!string.Equals(Application.ExecutablePath, setup, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, setup, true);
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EvneriaToolbox")) {
            uninstall.SetValue("DisplayName", Product); uninstall.SetValue("DisplayVersion", Version); uninstall.SetValue("DisplayIcon", icon + ",0"); uninstall.SetValue("Publisher", "晨帆外贸");
            uninstall.SetValue("InstallLocation", installBase); uninstall.SetValue("UninstallString", "\"" + setup + "\" --uninstall"); uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
        }
    }
    /// <summary>
    /// Waits up to five seconds for each stopped process. If one is still running it throws, so
    /// Uninstall stops before deleting anything.
    /// </summary>
    public static void StopInstalledProcesses(string installBase) {
        string root = Path.GetFullPath(Path.Combine(installBase, "versions")) + Path.DirectorySeparatorChar;
        foreach (Process process in Process.GetProcessesByName("local_tool")) using (process) {
            // Only products from this installer's versions folder may be stopped; never close by name alone.
            string path;
            // Reading another process's module can fail, for example when access is denied or the
            // process has exited, and such processes are skipped.
            try { path = process.MainModule.FileName; } catch (Win32Exception) { continue; } catch (InvalidOperationException) { continue; }
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            string[] parts = path.Substring(root.Length).Split(Path.DirectorySeparatorChar);
            // Exactly two parts means versions\<folder>\local_tool.exe. Deeper paths, or folders
            // without the release marker, are left running.
            if (parts.Length != 2 || !File.Exists(Path.Combine(Path.GetDirectoryName(path), ".evneria-release"))) continue;
            try { process.Kill(); } catch (InvalidOperationException) { continue; }
            if (!process.WaitForExit(5000)) throw new IOException("工具箱仍在退出，请稍后重试。");
        }
    }
    public static void Uninstall() {
        string installBase = Path.GetDirectoryName(Application.ExecutablePath);
        string marker = Path.Combine(installBase, ".evneria-install-root");
        // Refuses to run unless the ownership marker written by Register holds the expected text,
        // so deletions stay within an installer-created folder.
        if (!File.Exists(marker) || File.ReadAllText(marker) != "EvneriaToolbox") throw new IOException("安装目录无法确认，请联系支持。");
        if (MessageBox.Show("卸载会退出工具箱并移除开机启动项。请先保存正在处理的任务。已保存的成品会保留。", "卸载晨帆外贸工具箱", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        StopInstalledProcesses(installBase);
        Startup(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "", false, null);
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "晨帆外贸工具箱.lnk");
        if (File.Exists(desktop)) File.Delete(desktop);
        string group = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product);
        string itemPath = Path.Combine(group, "晨帆外贸工具箱.lnk");
        if (File.Exists(itemPath)) File.Delete(itemPath);
        itemPath = Path.Combine(group, "账号与工具设置.lnk");
        if (File.Exists(itemPath)) File.Delete(itemPath);
        // Remove content that belongs to the applications, but keep remains of any unexpected version.
        RemoveInstalledFiles(installBase);
        string start = Path.Combine(installBase, "start.vbs"); if (File.Exists(start)) File.Delete(start);
        string translate = Path.Combine(installBase, "translate.vbs");
        // GetValue gives null when the key is missing and the empty default when the value is
        // missing. The protocol key is deleted only if it still points at this install's
        // translate.vbs.
        string registered = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Classes\\ninghaotoolbox\\shell\\open\\command", "", "") ?? "";
        if (registered.Contains("\"" + translate + "\"")) Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\ninghaotoolbox", false);
        if (File.Exists(translate)) File.Delete(translate);
        // The false argument makes a missing key a no-op instead of an error.
        Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EvneriaToolbox", false);
        MessageBox.Show("已卸载。你的成品文件已保留。安装器文件可自行删除。");
    }
    public static void RemoveInstalledFiles(string installBase) {
        // Keep settings, workspaces, share evidence and support files. Remove only
        // versions owned by this installer and this installer's own downloads.
        string versions = Path.Combine(Path.GetFullPath(installBase), "versions");
        // Reparse points are not followed, so a junction inside versions cannot lead the recursive
        // delete outside the install folder.
        if (Directory.Exists(versions) && !File.GetAttributes(versions).HasFlag(FileAttributes.ReparsePoint)) foreach (string directory in Directory.GetDirectories(versions)) {
            if (!File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint) && File.Exists(Path.Combine(directory, ".evneria-release"))) Directory.Delete(directory, true);
        }
        string downloads = Path.Combine(installBase, "downloads");
        if (Directory.Exists(downloads) && !File.GetAttributes(downloads).HasFlag(FileAttributes.ReparsePoint))
            foreach (string file in Directory.GetFiles(downloads)) if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file), "^(?:evneria-toolbox-(?:base|translation|video)-)?\\d+(?:\\.\\d+){2,3}\\.zip(?:\\.part)?$")) File.Delete(file);
    }
}
