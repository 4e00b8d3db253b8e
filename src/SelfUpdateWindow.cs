/*
 * Lets the user step a SelfUpdateSession through checking, downloading and installing a release.
 * Each button's work runs through RunAsync, which allows one operation at a time, records it in
 * the operation field and turns cancellation and a listed set of exceptions into status text.
 * While an operation runs, the Close button and closing the window cancel it rather than close.
 * RefreshActions derives which buttons are shown from the session's offer and verified-installer
 * state after each operation. Installing needs an extra Yes/No approval and, on success, sets
 * DialogResult to OK.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Galveno;

/// <summary>
/// The user-triggered release update surface. Installation requires a
/// separate user confirmation after the installer has been verified.
/// </summary>
internal sealed class SelfUpdateWindow : Form
{
    private readonly SelfUpdateSession session;
    /// <summary>
    /// Passed through to session.LaunchAsync; this window never calls it directly.
    /// </summary>
    private readonly Action<string> launch;
    private readonly Button check = ControlFactory.CreateButton("Check for updates", primary: true);
    private readonly Button download = ControlFactory.CreateButton("Download update", primary: true);
    private readonly Button install = ControlFactory.CreateButton("Install update", primary: true);
    private readonly Button close = ControlFactory.CreateButton("Close");
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
    private readonly Label detail = new() { Dock = DockStyle.Fill, UseMnemonic = false };
    private readonly ScanMeter progressBar = new()
    {
        Dock = DockStyle.Fill,
        AccessibleName = "GALVENO update download progress",
    };
    /// <summary>
    /// Non-null exactly while RunAsync is running work; set and cleared only there and used as the
    /// busy flag.
    /// </summary>
    private CancellationTokenSource? operation;

    public SelfUpdateWindow(SelfUpdateSession session, Action<string> launch)
    {
        this.session = session;
        this.launch = launch;
        Text = "GALVENO updates";
        Icon = AppBrand.Icon;
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = MinimizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(550, 234);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 19));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
        layout.Controls.Add(new Label
        {
            Text = "Check for an GALVENO update",
            Font = new Font("Segoe UI Semibold", 16F),
            Dock = DockStyle.Fill,
        }, 0, 0);
        layout.Controls.Add(status, 0, 1);
        layout.Controls.Add(detail, 0, 2);
        layout.Controls.Add(progressBar, 0, 3);

        var actions = ControlFactory.CreateFlow();
        actions.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        actions.Controls.Add(close);
        actions.Controls.Add(check);
        actions.Controls.Add(download);
        actions.Controls.Add(install);
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);

        status.Text = "Installed version " + AppBrand.Version;
        detail.Text = "GALVENO checks for a signed release when you choose Check for updates.";
        check.Click += async (_, _) => await CheckAsync();
        download.Click += async (_, _) => await DownloadAsync();
        install.Click += async (_, _) => await InstallAsync();
        // While busy this button reads Cancel and cancels the running operation instead of
        // closing.
        close.Click += (_, _) =>
        {
            if (operation is not null)
            {
                operation.Cancel();
            }
            else
            {
                Close();
            }
        };

        // Sets button visibility from the session's current state before the window is shown.
        RefreshActions();
        AppTheme.Apply(this);
        HandleCreated += (_, _) => AppTheme.Apply(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The window stays open; once the operation ends, a second close goes through.
        if (operation is not null)
        {
            e.Cancel = true;
            operation.Cancel();
        }

        base.OnFormClosing(e);
    }

    private async Task CheckAsync()
    {
        status.Text = "Checking for a signed release…";
        detail.Text = "";
        await RunAsync(async cancellation =>
        {
            var offer = await session.CheckAsync(cancellation);
            status.Text = offer is null
                ? "GALVENO is up to date"
                : "GALVENO " + offer.Version.Text + " is available";
            detail.Text = offer is null
                ? "There is no newer release for this update channel."
                : "The release information is signed. Download " + offer.Artifact.Filename + " to verify the installer.";
        });
    }

    private async Task DownloadAsync()
    {
        // Read before RunAsync so the lambdas below keep using this offer.
        var offer = session.Offer;
        if (offer is null)
        {
            return;
        }

        status.Text = "Downloading GALVENO " + offer.Version.Text + "…";
        detail.Text = offer.Artifact.Filename;
        await RunAsync(async cancellation =>
        {
            progressBar.ShowProgress(0);
            progressBar.Visible = true;
            var progress = new Progress<long>(
                bytes =>
                {
                    // Progress callbacks are posted back to the UI thread and can arrive after
                    // this operation ended or was cancelled; this check drops those late updates.
                    var token = operation;
                    if (token is not null &&
                        token.Token == cancellation &&
                        !cancellation.IsCancellationRequested)
                    {
                        // Percent of the artifact size, e.g. 5,242,880 of 10,485,760 bytes gives
                        // 50.
                        progressBar.ShowProgress((int)(100L * bytes / offer.Artifact.SizeBytes));
                    }
                });
            await session.DownloadAsync(progress, cancellation);
            // Reached only if DownloadAsync returns without throwing.
            status.Text = "Installer verified";
            detail.Text = "GALVENO " + offer.Version.Text + " is ready to install. GALVENO will close when the installer starts.";
        });
    }

    private async Task InstallAsync()
    {
        var offer = session.Offer;
        if (offer is null || !session.HasVerifiedInstaller)
        {
            return;
        }

        // Button2 makes No the default, so pressing Enter does not approve.
        var approval = MessageBox.Show(
            this,
            "Install the verified GALVENO " + offer.Version.Text + " update? GALVENO will close when the installer starts.",
            "Approve GALVENO update",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (approval != DialogResult.Yes)
        {
            return;
        }

        status.Text = "Rechecking the installer…";
        // RunAsync returns true only when the launch completes; by then operation is null, so
        // setting DialogResult lets the form close.
        if (await RunAsync(cancellation => session.LaunchAsync(
            approved: true,
            launch: launch,
            cancellation: cancellation)))
        {
            DialogResult = DialogResult.OK;
        }
    }

    private async Task<bool> RunAsync(Func<CancellationToken, Task> work)
    {
        // A second action while one runs is ignored and reports false without running.
        if (operation is not null)
        {
            return false;
        }

        // Disposed when the method returns, after the finally block has already cleared operation.
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        RefreshActions();
        try
        {
            await work(cancellation.Token);
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            status.Text = "Update action cancelled";
            detail.Text = "You can check again when ready.";
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TimeoutException or IOException or
                  InvalidDataException or UnauthorizedAccessException or
                  InvalidOperationException or Win32Exception)
        {
            status.Text = "GALVENO update could not continue";
            detail.Text = ex.Message;
        }
        finally
        {
            // Runs on every outcome so buttons are re-enabled and Close works again.
            operation = null;
            RefreshActions();
        }

        return false;
    }

    private void RefreshActions()
    {
        var busy = operation is not null;
        check.Enabled = !busy;
        // Download is offered only while an offer exists and no verified installer is present;
        // Install appears once one is.
        download.Visible = session.Offer is not null && !session.HasVerifiedInstaller;
        download.Enabled = !busy;
        install.Visible = session.HasVerifiedInstaller;
        install.Enabled = !busy;
        close.Text = busy ? "Cancel" : "Close";
        // Stays visible after verification so the finished download progress remains shown.
        progressBar.Visible = busy || session.HasVerifiedInstaller;
    }
}
