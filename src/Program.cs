/*
 * Runs a setup program that picks its mode from the command-line arguments. Package verification,
 * upgrade of an existing install, uninstall and component verification run without a window and
 * return 0 on success or 1 on error. Any other arguments open the setup window, optionally for
 * adding one component. A named mutex stops a second setup window from opening. Errors are written
 * to standard error in the windowless modes, except uninstall, and shown in a message box
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

public static class Program {
  [STAThread]
  public static int Main(string[] args) {
    Application.EnableVisualStyles();
    // Set once no command-line mode matched, so an error from the setup window reaches a message box.
    bool window = false;
    try {
      if (args.Length == 3 && args[0] == "--verify-package") {
        var target = InstallEngine.Install(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), (_) => {});
        // The path returned by Install is saved to verified.txt inside the target folder.
        File.WriteAllText(Path.Combine(args[2], "verified.txt"), target);
        return 0;
      }
      if (args.Length == 2 && args[0] == "--upgrade-installed") {
        var root = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvneriaToolbox", "InstallLocation", null);
        // The marker file must contain exactly EvneriaToolbox, so a registry entry pointing at
        // some other folder is refused before anything there is overwritten.
        if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, ".evneria-install-root")) || File.ReadAllText(Path.Combine(root, ".evneria-install-root")) != "EvneriaToolbox") {
          throw new IOException("找不到已有工具箱安装。");
        }
        var target = InstallEngine.Install(Path.GetFullPath(args[1]), root, (_) => {});
        // The existing shortcuts are checked before Register, so the upgrade keeps the same
        // startup and desktop choices.
        var startup = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "晨帆外贸工具箱.lnk"));
        var desktop = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "晨帆外贸工具箱.lnk"));
        InstallEngine.StopInstalledProcesses(root);
        InstallEngine.Register(root, target, startup, desktop);
        Process.Start(new ProcessStartInfo("wscript.exe", "\"" + Path.Combine(root, "start.vbs") + "\" show") { UseShellExecute = false, CreateNoWindow = true });
        return 0;
      }
      if (args.Length == 1 && args[0] == "--uninstall") {
        InstallEngine.Uninstall();
        return 0;
      }
      if (args.Length == 4 && args[0] == "--verify-components") {
        InstallEngine.InstallComponents(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), args[3].Split(','), CancellationToken.None);
        return 0;
      }
      window = true;
      // Only video or translation are accepted; any other value leaves addComponent null and opens
      // the normal setup.
      string addComponent = args.Length == 2 && args[0] == "--add-component" && (args[1] == "video" || args[1] == "translation") ? args[1] : null;
      // The Local\ prefix scopes the name to the current session; created is false when another
      // process already holds it.
      bool created; var mutex = new Mutex(true, @"Local\EvneriaToolboxSetup", out created);
      try {
        if (!created) { MessageBox.Show("安装器已经打开。"); return 1; }
        Application.Run(new SetupWindow(addComponent));
      } finally { mutex.Dispose(); }
      return 0;
    } catch (Exception error) {
      // Uninstall errors fall through to a message box even though no window was shown.
      if (!window && args[0] != "--uninstall") { Console.Error.WriteLine(error.Message); return 1; }
      MessageBox.Show("无法完成操作：" + error.Message);
      return 1;
    }
  }
}
