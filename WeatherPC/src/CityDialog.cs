/*
 * A modal dialog lets the user type a city name, looks it up through
 * LocationService.SearchCityAsync, and lists the matches. On OK or a double-click it stores the
 * chosen CityResult in Selected and closes with DialogResult.OK. The list rows and the found list
 * share indexes, so a row's SelectedIndex picks its result. Cancel closes through CancelButton and
 * leaves Selected null.
 */
using System.Drawing;
using System.Text.Json;

namespace WeatherPC;

/// <summary>
/// หาตำแหน่งอัตโนมัติไม่ได้ — ให้ผู้ใช้ค้นชื่อเมืองเอง (แบบเดียวกับ SetupForm)
/// </summary>
sealed class CityDialog : Form
{
    private readonly LocationService location;
    private readonly TextBox query;
    private readonly Button search;
    private readonly ListBox results;
    private readonly Label status;
    private readonly Button ok;
    /// <summary>
    /// Results of the last search, in the same order as the rows in results; Choose indexes into
    /// this list.
    /// </summary>
    private IReadOnlyList<CityResult> found = [];

    public CityResult? Selected { get; private set; }

    public CityDialog(LocationService location)
    {
        this.location = location;
        query = new TextBox { Width = 280, Margin = new Padding(0, 4, 8, 4) };
        search = new Button { Text = "ค้นหา", AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        results = new ListBox { Width = 380, Height = 140, IntegralHeight = false, Margin = new Padding(0, 8, 0, 8) };
        status = new Label { AutoSize = true, MaximumSize = new Size(380, 0), ForeColor = SystemColors.GrayText };
        ok = new Button { Text = "ตกลง", AutoSize = true, Padding = new Padding(14, 4, 14, 4), Enabled = false };
        var cancel = new Button { Text = "ยกเลิก", AutoSize = true, Padding = new Padding(8, 4, 8, 4), DialogResult = DialogResult.Cancel };

        Text = "SkyTale — เลือกเมือง";
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);

        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        var blurb = new Label
        {
            AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(0, 0, 0, 12),
            Text = "หาตำแหน่งของคุณอัตโนมัติไม่ได้ — พิมพ์ชื่อเมือง (ภาษาไทยหรืออังกฤษ) แล้วกดค้นหา",
        };
        panel.Controls.Add(blurb, 0, 0);
        panel.SetColumnSpan(blurb, 2);
        panel.Controls.Add(query, 0, 1);
        panel.Controls.Add(search, 1, 1);
        panel.Controls.Add(results, 0, 2);
        panel.SetColumnSpan(results, 2);
        panel.Controls.Add(status, 0, 3);
        panel.SetColumnSpan(status, 2);

        var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        btns.Controls.AddRange([cancel, ok]);
        panel.Controls.Add(btns, 0, 4);
        panel.SetColumnSpan(btns, 2);
        Controls.Add(panel);
        // Enter ในช่องชื่อ = ค้นหา
        AcceptButton = search;
        CancelButton = cancel;

        // The async lambda starts on the UI thread, so SearchAsync resumes there after its await
        // and can update controls.
        search.Click += async (_, _) => await SearchAsync();
        results.SelectedIndexChanged += (_, _) => ok.Enabled = results.SelectedIndex >= 0;
        results.DoubleClick += (_, _) => Choose();
        ok.Click += (_, _) => Choose();
    }

    private async Task SearchAsync()
    {
        if (string.IsNullOrWhiteSpace(query.Text))
        {
            status.Text = "กรุณาพิมพ์ชื่อเมือง";
            return;
        }
        // All inputs are disabled while the request runs, so a second search cannot start and
        // nothing can be chosen from a half-filled list.
        query.Enabled = search.Enabled = results.Enabled = ok.Enabled = false;
        status.Text = "กำลังค้นหา…";
        results.Items.Clear();
        // Cleared together with the rows, so a failed search leaves both empty and still in step.
        found = [];
        // Only network, timeout and bad-JSON failures become a retry message. Any other exception
        // escapes the click handler.
        try
        {
            // The search gives up after 30 seconds, and the cancellation arrives as a
            // TaskCanceledException, which is caught below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            found = await location.SearchCityAsync(query.Text, cts.Token);
            results.Items.AddRange(found.Select(c => (object)$"{c.Name} — {c.Detail}").ToArray());
            status.Text = found.Count == 0 ? "ไม่พบเมืองชื่อนี้ ลองชื่ออื่นดู" : "เลือกเมืองแล้วกด \"ตกลง\"";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Error("ค้นหาเมืองไม่สำเร็จ", e);
            status.Text = "ค้นหาไม่สำเร็จ — ตรวจการเชื่อมต่ออินเทอร์เน็ตแล้วลองใหม่";
        }
        finally
        {
            // ok is not re-enabled here; it comes back through SelectedIndexChanged once a row is
            // picked.
            query.Enabled = search.Enabled = results.Enabled = true;
        }
    }

    private void Choose()
    {
        // A double-click on empty list space gives -1, which is ignored.
        if (results.SelectedIndex < 0) return;
        Selected = found[results.SelectedIndex];
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }
}
