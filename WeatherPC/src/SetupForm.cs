/*
 * Shows the setup dialog in one of three modes chosen from Installer's flags: fresh install,
 * update of an existing install, or upgrade from the older weatherPC install. The mode sets the
 * title, the explanatory text, the button label and the default for the autostart box. Clicking
 * install disables the controls and runs Installer.InstallAndLaunch on a worker thread. On success
 * the form closes with OK; on failure it shows the error and restores the controls.
 */
using System.Drawing;
using System.Windows.Forms;
using WeatherPC.Art;

namespace WeatherPC;

/// <summary>
/// หน้าติดตั้ง/อัปเดตของ SkyTale
/// ใช้ TableLayoutPanel + AutoSize ให้ฟอร์มขยายตามเนื้อหา
/// </summary>
sealed class SetupForm : Form
{
    private readonly CheckBox autoStart;
    private readonly Button install;
    private readonly Button cancel;
    private readonly Label status;

    public SetupForm()
    {
        autoStart = new CheckBox { Text = "เริ่มทำงานพร้อม Windows", AutoSize = true, Checked = true };
        install = new Button { AutoSize = true, Padding = new Padding(14, 4, 14, 4) };
        cancel = new Button { Text = "ยกเลิก", AutoSize = true, Padding = new Padding(8, 4, 8, 4), DialogResult = DialogResult.Cancel };
        status = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };

        // Upgrade applies only when the new install is absent but the legacy one exists. Update
        // covers both an existing install and an upgrade.
        var upgrade = !Installer.IsInstalled && Installer.HasLegacy;
        var update = Installer.IsInstalled || upgrade;
        var ver = typeof(SetupForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        Text = update ? "อัปเดต SkyTale" : "ติดตั้ง SkyTale";
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        // The window icon is taken from the running executable.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        // AutoSize with GrowAndShrink sizes the fixed dialog to its table. Longer text or higher
        // DPI scaling then grows the window instead of clipping it.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);

        // Column 0 holds only the icon. The text, checkbox and link all go in column 1, so they
        // line up under the title.
        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        var icon = new PictureBox { Image = WeatherIcons.Draw("partly-cloudy-day", 64), Size = new Size(64, 64), Margin = new Padding(0, 0, 16, 0) };
        var title = new Label { Text = "SkyTale", AutoSize = true, Font = new Font("Segoe UI Semibold", 18F) };
        var subtitle = new Label { Text = $"ท้องฟ้าบนจอ เปลี่ยนตามฟ้าจริง · เวอร์ชัน {ver}", AutoSize = true, ForeColor = SystemColors.GrayText };
        var header = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        header.Controls.AddRange([title, subtitle]);
        panel.Controls.Add(icon, 0, 0);
        panel.Controls.Add(header, 1, 0);

        // A maximum width of 420 with height 0 makes the label wrap at 420 and grow as tall as the
        // text needs.
        var blurb = new Label
        {
            AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 16, 0, 8),
            Text = upgrade
                ? "weatherPC เปลี่ยนชื่อเป็น SkyTale แล้ว — กด \"อัปเดต\" เพื่อเปลี่ยนเป็นตัวใหม่ (รูปและค่าที่ตั้งไว้ย้ายมาให้ครบ ตัวเก่าจะถูกลบออก)"
                : update
                    ? "พบ SkyTale ในเครื่องแล้ว — กด \"อัปเดต\" เพื่อติดตั้งเวอร์ชันนี้ทับ (รูปและค่าที่ตั้งไว้ยังอยู่ครบ)"
                    : "เปลี่ยนภาพพื้นหลังให้เองตามสภาพอากาศและกลางวัน/กลางคืน ณ ที่ที่คุณอยู่ ไม่ต้องตั้งค่าอะไรเลย\n\nติดตั้งสำหรับผู้ใช้นี้เท่านั้น ไม่ต้องใช้สิทธิ์ผู้ดูแลระบบ",
        };
        panel.Controls.Add(blurb, 1, 1);

        // Upgrade copies the legacy autostart choice. A fresh install defaults to on because
        // !update is true. An update shows the current setting.
        autoStart.Checked = upgrade ? Installer.LegacyAutoStart : !update || Installer.AutoStart;
        autoStart.Margin = new Padding(0, 4, 0, 12);
        panel.Controls.Add(autoStart, 1, 2);

        var brand = new LinkLabel
        {
            Text = "จัดทำโดย www.priritro.com",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12),
        };
        // UseShellExecute lets the shell open the link's address in the default browser.
        brand.LinkClicked += (_, _) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.priritro.com") { UseShellExecute = true });
        panel.Controls.Add(brand, 1, 3);

        install.Text = update ? "อัปเดต" : "ติดตั้ง";
        // RightToLeft places the first control added on the right: cancel is rightmost, install
        // sits to its left, and the status text is leftmost.
        var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        btns.Controls.AddRange([cancel, install, status]);
        panel.Controls.Add(btns, 0, 4);
        // Spanning both columns lets the button row run the full width, including under the icon.
        panel.SetColumnSpan(btns, 2);
        Controls.Add(panel);
        // Enter triggers install. Escape triggers cancel, whose DialogResult closes the form.
        AcceptButton = install;
        CancelButton = cancel;

        install.Click += async (_, _) => await InstallAsync();
    }

    private async Task InstallAsync()
    {
        install.Enabled = cancel.Enabled = autoStart.Enabled = false;
        status.Text = "กำลังติดตั้ง…";
        UseWaitCursor = true;
        // The checkbox is read here on the UI thread because the worker task started below must
        // not touch controls.
        var on = autoStart.Checked;
        try
        {
            // Running the install off the UI thread keeps the dialog responsive. The await resumes
            // on the UI thread, so the controls can be updated afterwards.
            await Task.Run(() => Installer.InstallAndLaunch(on));
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Log.Error("ติดตั้งไม่สำเร็จ", ex);
            MessageBox.Show(this, "ติดตั้ง SkyTale ไม่สำเร็จ\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            status.Text = "";
            // Re-enabling all three controls lets the user retry or cancel after reading the
            // error.
            install.Enabled = cancel.Enabled = autoStart.Enabled = true;
        }
    }
}
