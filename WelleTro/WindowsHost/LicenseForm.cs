using System.Diagnostics;

namespace WelleTro;

/// <summary>
/// Shows the licence status of this device and sends a licence key to the licence server for
/// activation; what the server answers is what the status shows.
/// </summary>
public sealed class LicenseForm : ProfessionalForm
{
    private readonly Label _state = new() { AutoSize = true, Font = UiDesignSystem.HeadingFont(12f) };
    private readonly Label _detail = new() { AutoSize = true, MaximumSize = new Size(520, 0) };
    private readonly Label _dates = new() { AutoSize = true, ForeColor = UiDesignSystem.TextMuted };
    private readonly TextBox _key = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly LinkLabel _buy = new() { AutoSize = true, Text = "Buy a licence…", Visible = false };
    private string _checkoutUrl = "";

    public LicenseForm()
    {
        Text = "WelleTro — Licence"; AppInfo.ApplyAppIcon(this);
        Width = 600; Height = 330; MinimumSize = new Size(520, 300); StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.Controls.Add(_state, 0, 0); root.SetColumnSpan(_state, 2);
        root.Controls.Add(_detail, 0, 1); root.SetColumnSpan(_detail, 2);
        root.Controls.Add(_dates, 0, 2); root.SetColumnSpan(_dates, 2);
        root.Controls.Add(new Label { Text = "Licence key:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
        root.Controls.Add(_key, 1, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close); buttons.Controls.Add(_activate); buttons.Controls.Add(_buy);
        root.Controls.Add(buttons, 0, 4); root.SetColumnSpan(buttons, 2);
        Controls.Add(root);
        CancelButton = close;
        UiDesignSystem.SetRole(_activate, UiActionRole.Primary);
        close.Click += (_, _) => Close();
        _buy.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(_checkoutUrl) { UseShellExecute = true });
        _activate.Click += async (_, _) => await ActivateAsync();
        ShowStatus(new WeltetecLicenseService().GetStatus());
    }

    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(_key.Text)) { _detail.Text = "Enter the licence key from your purchase first."; return; }
        _activate.Enabled = false;
        _detail.Text = "Checking the key with the licence server…";
        try
        {
            ShowStatus(await new WeltetecLicenseService().ActivateAsync(_key.Text, CancellationToken.None));
            _key.Clear();
        }
        finally
        {
            _activate.Enabled = true;
        }
    }

    private void ShowStatus(WeltetecLicenseStatus status)
    {
        _state.Text = status.IsLicensed
            ? status.IsWithinOfflineGrace ? "Licensed (offline grace)" : "Licensed"
            : status.Configured ? "Not licensed" : "Licensing is not configured in this build";
        _state.ForeColor = status.IsLicensed ? UiDesignSystem.Success : UiDesignSystem.Danger;
        _detail.Text = status.Detail;
        _dates.Text = (status.LastValidatedUtc is { } validated ? $"Last validated {validated.ToLocalTime():g}" : "Never validated on this device")
            + (status.OfflineGraceUntilUtc is { } grace ? $" • offline grace until {grace.ToLocalTime():g}" : "")
            + $" • up to {status.DeviceLimit} device(s) per licence";
        _activate.Enabled = _key.Enabled = status.Configured;
        _checkoutUrl = status.CheckoutUrl;
        _buy.Visible = !status.IsLicensed && Uri.TryCreate(status.CheckoutUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps;
    }
}
