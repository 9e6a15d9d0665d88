/*
 * Keeps a single server address for this client in an INI file under a per-user profile directory,
 * and offers a dialog to change it. Initialize chooses that directory, from an environment
 * variable when one is set, then creates it and calls Reload. Every file access goes through
 * SettingsPath, which depends on ProfileDirectory, so Initialize must run first. Reload and the
 * dialog both validate through TryNormalizeUrl. Both Reload and Save write the shared ServerUrl.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace Jalnedex.Desktop
{
    /// <summary>
    /// 每台客户端只保存一个中央服务器地址。
    /// </summary>
    internal static class ClientSettings
    {
        internal static string ProfileDirectory { get; private set; }
        internal static string ServerUrl { get; private set; }
        private static string SettingsPath { get { return Path.Combine(ProfileDirectory, "client.ini"); } }

        internal static void Initialize()
        {
            ProfileDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Jalnedex",
                "Client");

            // 可通过环境变量指定客户端资料目录（本地绝对路径或网络路径）。
            string overrideDir = Environment.GetEnvironmentVariable("JALNEDEX_CLIENT_PROFILE");
            if (!String.IsNullOrWhiteSpace(overrideDir))
            {
                // Accepts only drive-letter paths such as "D:\Profiles" or "D:/Profiles". Rooted
                // but drive-relative forms like "\Profiles" fail, and so does "D:Profiles".
                bool absoluteDrive = Path.IsPathRooted(overrideDir) && overrideDir.Length >= 3
                    && overrideDir[1] == ':' && (overrideDir[2] == '\\' || overrideDir[2] == '/');
                // The other accepted form is a UNC path that starts with two backslashes.
                if (!absoluteDrive && !(overrideDir.StartsWith(@"\\")))
                    throw new InvalidOperationException("JALNEDEX_CLIENT_PROFILE 必须是绝对目录路径。");
                ProfileDirectory = Path.GetFullPath(overrideDir);
            }

            Directory.CreateDirectory(ProfileDirectory);
            Reload();
        }

        internal static void Reload()
        {
            bool localExists = File.Exists(SettingsPath);
            // When no local file exists, the installer defaults beside the executable are read
            // instead. If neither file exists, text stays empty.
            string sourcePath = localExists ? SettingsPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-defaults.ini");
            string text = "";
            if (File.Exists(sourcePath))
            {
                bool inClientSection = false;
                foreach (string rawLine in File.ReadAllLines(sourcePath, Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Any other section header turns matching off until a later [Client]
                        // header appears.
                        inClientSection = String.Equals(line, "[Client]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    // Lines without '=' are skipped. When [Client] holds several ServerUrl keys,
                    // each one overwrites the last, so the final key wins.
                    if (inClientSection && split >= 0 &&
                        String.Equals(line.Substring(0, split).Trim(), "ServerUrl", StringComparison.OrdinalIgnoreCase))
                        text = line.Substring(split + 1).Trim();
                }
            }

            string normalized;
            // A missing or invalid value leaves ServerUrl as an empty string, never null.
            ServerUrl = TryNormalizeUrl(text, out normalized) ? normalized : "";

            // 首次启动时根据安装包默认值在本机目录中创建配置。
            if (!localExists && !String.IsNullOrEmpty(ServerUrl)) Save(ServerUrl);
        }

        internal static bool TryNormalizeUrl(string value, out string normalized)
        {
            normalized = "";
            // Save writes the value as a raw INI line. A CR or LF inside it would add extra lines
            // to the file, so such values are rejected.
            if (String.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;
            Uri uri;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) return false;

            bool httpSchemeOk = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            if (!httpSchemeOk || String.IsNullOrEmpty(uri.Host) || !String.IsNullOrEmpty(uri.UserInfo) ||
                uri.GetLeftPart(UriPartial.Authority).IndexOf('@') >= 0 ||
                !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment))
                return false;

            normalized = uri.AbsoluteUri;
            if (!normalized.EndsWith("/")) normalized += "/";
            return true;
        }

        private static void Save(string value)
        {
            Directory.CreateDirectory(ProfileDirectory);
            // The temp name is unique for each call. It sits in the same directory as the target,
            // so Replace or Move works within one folder.
            string tempPath = Path.Combine(ProfileDirectory, "client-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(tempPath, "[Client]\r\nServerUrl=" + value + "\r\n", new UTF8Encoding(false));
                // ServerUrl is assigned only after the file is in place. If the write or the swap
                // fails, the in-memory value is left unchanged.
                if (File.Exists(SettingsPath)) File.Replace(tempPath, SettingsPath, null);
                else File.Move(tempPath, SettingsPath);
                ServerUrl = value;
            }
            finally
            {
                // Removes a leftover temp file after a failure. The exception still reaches the
                // caller, and Configure shows it in a message box.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        internal static bool Configure(IWin32Window owner)
        {
            using (Form dialog = new Form())
            using (Icon icon = Program.LoadAppIcon())
            {
                dialog.Text = Program.AppName + " - 服务器设置";
                dialog.Icon = icon;
                dialog.Font = new Font("Microsoft YaHei UI", 10F);
                dialog.AutoScaleDimensions = new SizeF(96F, 96F);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(640, 238);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                dialog.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

                Label help = new Label();
                help.Text = "请输入管理员提供的中央服务器地址。\r\n所有电脑连接同一中央服务器，房源数据由服务器统一管理。";
                help.SetBounds(20, 18, 600, 56);

                Label label = new Label();
                label.Text = "服务器地址（http:// 或 https://）：";
                label.SetBounds(20, 82, 600, 26);

                TextBox address = new TextBox();
                // The field is prefilled with the current normalized address, or left empty when
                // none is set.
                address.Text = ServerUrl ?? "";
                address.SetBounds(20, 112, 600, 30);

                Label note = new Label();
                note.Text = "请勿在地址中填写账号、密码、查询参数或 # 片段。";
                note.SetBounds(20, 152, 600, 25);
                note.ForeColor = SystemColors.GrayText;

                Button ok = new Button();
                ok.Text = "保存"; ok.SetBounds(418, 193, 96, 32);
                Button cancel = new Button();
                cancel.Text = "取消"; cancel.SetBounds(524, 193, 96, 32);
                cancel.DialogResult = DialogResult.Cancel;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // The OK button has no DialogResult of its own. The dialog stays open after
                // invalid input or a failed save, and closes only after Save succeeds.
                ok.Click += delegate
                {
                    string normalized;
                    if (!TryNormalizeUrl(address.Text, out normalized))
                    {
                        MessageBox.Show(dialog, "请输入有效的 http:// 或 https:// 服务器地址，且不要包含账号密码、查询参数或 # 片段。", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        address.Focus();
                        return;
                    }
                    try { Save(normalized); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                    catch (Exception ex) { MessageBox.Show(dialog, "无法保存服务器设置：" + ex.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };

                dialog.Controls.AddRange(new Control[] { help, label, address, note, ok, cancel });
                // Returns true only when a new address was saved. Cancel or closing the window
                // returns false.
                return (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == DialogResult.OK;
            }
        }
    }
}
