using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The setup window: it downloads the packages that the chosen install needs, installs them under
/// InstallEngine.Base and registers the shortcuts, as the upgrade mode does.
/// </summary>
public class SetupWindow : Form {
    static readonly HttpClient client = new HttpClient();
    readonly CheckBox translation, video, startup, desktop;
    readonly Label status = new Label { AutoSize = true, Text = "准备安装。" };
    readonly Button install = new Button { Text = "安装", AutoSize = true }, cancel = new Button { Text = "取消", AutoSize = true };
    CancellationTokenSource running;

    public SetupWindow(string addComponent) {
        Text = "安装" + InstallEngine.Product; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        string[] installed = InstallEngine.Installed(InstallEngine.Base);
        translation = Component("translation", "翻译组件", installed, addComponent);
        video = Component("video", "视频组件", installed, addComponent);
        startup = new CheckBox { Text = "开机自动启动", Checked = true, AutoSize = true };
        desktop = new CheckBox { Text = "创建桌面快捷方式", Checked = true, AutoSize = true };
        FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { install, cancel });
        FlowLayoutPanel page = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        page.Controls.AddRange(new Control[] { new Label { Text = InstallEngine.Product + " " + InstallEngine.Version, AutoSize = true }, translation, video, startup, desktop, status, buttons });
        Controls.Add(page);
        install.Click += Install;
        // Cancel stops whatever is running through the token; with nothing running it closes the window.
        cancel.Click += (_, __) => { if (running != null) running.Cancel(); else Close(); };
    }

    // A component already in the ledger stays checked and can't be unchecked, since nothing here removes it.
    static CheckBox Component(string id, string name, string[] installed, string addComponent) {
        bool present = installed.Contains(id);
        return new CheckBox { Text = name + "（" + (InstallEngine.ComponentSize(id) / 1048576.0).ToString("0.##") + " MB）", Tag = id, AutoSize = true, Checked = present || id == addComponent, Enabled = !present };
    }

    void Status(string text) { BeginInvoke((Action)(() => status.Text = text)); }

    async void Install(object sender, EventArgs e) {
        string root = InstallEngine.Base, downloads = Path.Combine(root, "downloads"), final = Path.Combine(root, "versions", InstallEngine.Version);
        string[] selected = new CheckBox[] { translation, video }.Where(box => box.Checked && box.Enabled).Select(box => (string)box.Tag).ToArray();
        bool autoStart = startup.Checked, shortcut = desktop.Checked;
        running = new CancellationTokenSource(); install.Enabled = false;
        CancellationToken token = running.Token;
        try {
            await Task.Run(async () => {
                // The base is fetched only for a new version folder; a present one already holds it.
                foreach (string component in (Directory.Exists(final) ? new string[0] : new string[] { "base" }).Concat(selected)) await Download(component, downloads, token);
                string target = selected.Length > 0 ? InstallEngine.InstallComponents(root, downloads, selected, token) : Directory.Exists(final) ? final : InstallEngine.Install(Path.Combine(downloads, InstallEngine.Package("base")), root, Status);
                InstallEngine.StopInstalledProcesses(root);
                InstallEngine.Register(root, target, autoStart, shortcut);
                Process.Start(new ProcessStartInfo("wscript.exe", "\"" + Path.Combine(root, "start.vbs") + "\" show") { UseShellExecute = false, CreateNoWindow = true });
            });
            MessageBox.Show("安装完成。");
            Close();
        } catch (OperationCanceledException) {
            status.Text = "已取消。";
        } catch (Exception error) {
            // The window stays open so the user can try again.
            status.Text = "安装未完成。";
            MessageBox.Show("无法完成操作：" + error.Message);
        } finally { running = null; install.Enabled = true; }
    }

    async Task Download(string component, string downloads, CancellationToken token) {
        string file = Path.Combine(downloads, InstallEngine.Package(component));
        Status("正在下载 " + InstallEngine.Package(component) + "…");
        Directory.CreateDirectory(downloads);
        using (HttpResponseMessage response = await client.GetAsync(ConfigurationManager.AppSettings["DownloadUrl"] + InstallEngine.Package(component), HttpCompletionOption.ResponseHeadersRead, token)) {
            response.EnsureSuccessStatusCode();
            using (Stream source = await response.Content.ReadAsStreamAsync()) using (FileStream part = File.Create(file + ".part")) await source.CopyToAsync(part, 81920, token);
        }
        // The finished name appears only once the whole file is there, so a broken download never looks complete.
        File.Delete(file);
        File.Move(file + ".part", file);
    }
}
