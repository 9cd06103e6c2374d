/*
 * Builds and runs the launcher's single window: a sidebar with branding and web links, and a
 * scrollable main area where the user picks a region tile, then checks compatibility or starts the
 * game. The constructor builds both areas first, because BuildMain fills regionTiles, and only
 * then restores the saved region into that list. Both action buttons go through ExecuteAsync,
 * which uses the busy flag to keep one operation at a time. Ping refresh, first-run reporting and
 * the update check start when the window is shown. They share the lifetime token, which closing or
 * disposing the form cancels.
 */
using System.Diagnostics;

namespace PubgRegionLauncher;

public sealed class MainForm : Form
{
    /// <summary>
    /// An owned copy of the embedded logo, made so the resource stream can be closed at once;
    /// Dispose releases it.
    /// </summary>
    private readonly Image logo;
    /// <summary>
    /// Set only through SetBusy; ExecuteAsync, the tile handler and the update check all read it to
    /// avoid overlapping work or overwriting progress text.
    /// </summary>
    private bool busy;
    /// <summary>
    /// When false, OnShown starts no pings, statistics or update check, so the window can run on
    /// its own.
    /// </summary>
    private readonly bool backgroundServices;
    /// <summary>
    /// Called only from OnHandleCreated; its return value is ignored.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Mono's Windows Forms has no Control.DeviceDpi. With system DPI awareness it equals the system
    /// DPI that AutoScaleMode.Dpi scales to.
    /// </summary>
    private new int DeviceDpi => (int)Math.Round(CurrentAutoScaleDimensions.Width);

    /// <summary>
    /// Single needs exactly one checked tile: it throws when none or several are checked, so
    /// callers rely on the constructor having checked the restored tile.
    /// </summary>
    private RegionOption SelectedRegion => regionTiles.Single(tile => tile.Checked).Option;
    /// <summary>
    /// Filled in region order by BuildMain; SetBusy, the ping refresh and PreviewState walk or
    /// search it.
    /// </summary>
    private readonly List<RegionTile> regionTiles = [];
    /// <summary>
    /// Kept as fields so SetBusy can disable both buttons and swap the launch caption while work
    /// runs.
    /// </summary>
    private readonly ActionButton launch = new()
    {
        Name = "LaunchButton",
        Text = "Запустить PUBG",
        Primary = true,
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 11F, FontStyle.Bold)
    };
    private readonly ActionButton check = new()
    {
        Name = "CheckButton",
        Text = "Проверить совместимость",
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 10F)
    };
    /// <summary>
    /// The title and message are both rewritten by SetStatus, which also keeps the accessible name
    /// in step.
    /// </summary>
    private readonly Label statusTitle = MakeLabel("Готов к запуску", 13F, true);
    private readonly Label status = MakeLabel("Выберите регион. Совместимость проверяется перед запуском игры.", 10F, false, Theme.Muted);
    /// <summary>
    /// Starts empty and is filled by the first tile's CheckedChanged, which the constructor
    /// triggers when it restores the saved region.
    /// </summary>
    private readonly Label selectedLabel = MakeLabel("", 10F, false, Theme.Orange);
    /// <summary>
    /// Cancelled on FormClosed and again in Dispose; every background loop, probe, report and
    /// download takes its token, so they stop with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    public MainForm(bool backgroundServices = true)
    {
        this.backgroundServices = backgroundServices;
        // Layout stays suspended while the whole tree is built, then one pass lays it out at
        // ResumeLayout.
        SuspendLayout();
        Text = "JALSANOR Buster for PUBG";
        // Designed at 96 DPI, so AutoScaleMode.Dpi scales the sizes below by the system DPI, for
        // example 1.5 times at 144 DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1040, 790);
        MinimumSize = new Size(920, 540);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        // Image.FromStream needs its stream kept open for the image's life, so the image is copied
        // into a new Bitmap before the stream is closed; the resource must be embedded, or loading
        // fails here.
        using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Branding.Logo")!)
        using (var image = Image.FromStream(stream))
            logo = new Bitmap(image);
        // The icon is cloned for the same reason, so the form's copy stays valid after its stream
        // is disposed.
        using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Branding.Icon")!)
        using (var windowIcon = new Icon(stream))
            Icon = (Icon)windowIcon.Clone();
        // The first column keeps a fixed 222-pixel sidebar, and the second takes all remaining
        // width.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 222));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.Controls.Add(BuildSidebar(), 0, 0);
        shell.Controls.Add(BuildMain(), 1, 0);
        Controls.Add(shell);
        // Must run after BuildMain has created the tiles; LoadSelection always returns one of
        // RegionOption.All, so Single finds a match.
        var saved = LoadSelection();
        regionTiles.Single(tile => tile.Option == saved).Checked = true;
        // Both handlers only await ExecuteAsync, which handles its own failures, so nothing
        // escapes the async lambdas.
        launch.Click += async (_, _) => await ExecuteAsync(start: true);
        check.Click += async (_, _) => await ExecuteAsync(start: false);
        // Stops the background loops as soon as the window closes, before disposal.
        FormClosed += (_, _) => lifetime.Cancel();
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Shared label factory: auto-sized, transparent and margin-free, using the theme text colour
    /// unless a colour is passed.
    /// </summary>
    private static Label MakeLabel(string text, float size, bool bold = false, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = color ?? Theme.Text,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        Margin = Padding.Empty
    };

    /// <summary>
    /// Eight rows: four fixed header rows, a percent filler row at index 4 with no control, then
    /// fixed rows for the map button, the thanks button and the version text.
    /// </summary>
    private Control BuildSidebar()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(22, 26, 22, 24),
            BackColor = Theme.Sidebar,
            ColumnCount = 1,
            RowCount = 8
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Heights for the logo, title, subtitle and region badge rows, in that order.
        foreach (var height in (int[])[108, 44, 32, 62])
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        // This empty row takes all spare height, which pushes the last three rows to the bottom of
        // the sidebar.
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

        var logoControl = new PictureBox
        {
            Name = "StudioLogo",
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(96, 96),
            Anchor = AnchorStyles.Top,
            Margin = Padding.Empty,
            AccessibleName = "Логотип Студии Evredexа Костина",
            TabStop = false
        };
        panel.Controls.Add(logoControl, 0, 0);
        panel.Controls.Add(MakeLabel("JALSANOR Buster", 22F, true), 0, 1);
        panel.Controls.Add(MakeLabel("for PUBG", 13F, false, Theme.Orange), 0, 2);

        var selection = new SurfacePanel
        {
            Dock = DockStyle.Fill,
            FillColor = Color.FromArgb(39, 30, 21),
            BorderColor = Color.FromArgb(95, 61, 28),
            Padding = new Padding(14),
            Margin = new Padding(0, 12, 0, 0)
        };
        selection.Controls.Add(new Label { Text = "Выбор региона", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Orange, BackColor = Color.Transparent });
        panel.Controls.Add(selection, 0, 3);

        var map = new ActionButton
        {
            Name = "MapButton",
            Text = "Карта пабга",
            Subtitle = "(Глайдеры, Тайные комнаты и т.д.)",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AccentColor = Color.FromArgb(89, 202, 222),
            AccessibleDescription = "Глайдеры, Тайные комнаты и т.д. Открывает карту PUBG в браузере."
        };
        // Link failures end up as a status message in OpenWebsite instead of an exception.
        map.Click += (_, _) => OpenWebsite("https://kostinlab.example/other/pubgmap/");
        panel.Controls.Add(map, 0, 5);

        var thanks = new ActionButton
        {
            Name = "ThanksButton",
            Text = "Сказать спасибо",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 12),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AccentColor = Color.FromArgb(255, 200, 105),
            AccessibleDescription = "Открывает страницу благодарности в браузере."
        };
        thanks.Click += (_, _) => OpenWebsite("https://kostinlab.example/spspubg/index.php");
        panel.Controls.Add(thanks, 0, 6);

        // The version comes from PrivateStatistics.CurrentVersion, so it is the same value the
        // statistics calls use.
        panel.Controls.Add(MakeLabel($"Windows x64\nВерсия {PrivateStatistics.CurrentVersion}", 9F, false, Theme.Muted), 0, 7);
        return panel;
    }

    /// <summary>
    /// Returns an auto-scrolling viewport holding a six-row table that is sized by hand rather than
    /// docked, so it can stay taller than a short window and scroll.
    /// </summary>
    private Control BuildMain()
    {
        Panel viewport = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true, BackColor = Theme.Background };
        TableLayoutPanel main = new()
        {
            Margin = Padding.Empty,
            Padding = new Padding(28, 25, 28, 16),
            ColumnCount = 1,
            RowCount = 6
        };
        viewport.Controls.Add(main);
        // Keeps the table at least 780 logical pixels tall, scaled by DPI: at 144 DPI that is
        // 1170; in a 900-pixel-high viewport the vertical scroll bar's width is taken off, so no
        // horizontal scroll appears.
        void updateLayout()
        {
            var minimumHeight = (int)Math.Round(780 * DeviceDpi / 96.0);
            viewport.AutoScrollMinSize = new Size(0, minimumHeight);
            var scrollBarWidth = viewport.ClientSize.Height < minimumHeight ? SystemInformation.VerticalScrollBarWidth : 0;
            // Math.Max(1, …) keeps the width positive while the viewport is still collapsed.
            main.Size = new Size(
                Math.Max(1, viewport.ClientSize.Width - scrollBarWidth),
                Math.Max(minimumHeight, viewport.ClientSize.Height));
        }
        viewport.SizeChanged += (_, _) => updateLayout();
        // Recomputed on handle creation as well, since the client size changes then. With system
        // DPI awareness the DPI stays fixed while the program runs, so no DPI change event is needed.
        viewport.HandleCreated += (_, _) => updateLayout();
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
        // A zero-height row with no control, so the footer lands in row 5.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

        TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
        header.Controls.Add(MakeLabel("Запуск игры", 25F, true), 0, 0);
        SurfacePanel steam = new() { Dock = DockStyle.Top, Height = 38, FillColor = Theme.Surface, Padding = new Padding(12, 4, 12, 4), Margin = new Padding(0, 5, 0, 0) };
        steam.Controls.Add(new Label { Text = "Вход через Steam", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Orange, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F) });
        header.Controls.Add(steam, 1, 0);
        main.Controls.Add(header, 0, 0);

        SurfacePanel region = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) };
        TableLayoutPanel regionContent = new() { Dock = DockStyle.Fill, BackColor = Theme.Surface, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        regionContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        regionContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        regionContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        TableLayoutPanel regionHeader = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        regionHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        regionHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
        regionHeader.Controls.Add(MakeLabel("Предпочитаемый регион", 14F, true), 0, 0);
        selectedLabel.TextAlign = ContentAlignment.TopRight;
        selectedLabel.Dock = DockStyle.Fill;
        regionHeader.Controls.Add(selectedLabel, 1, 0);
        regionContent.Controls.Add(regionHeader, 0, 0);
        TableLayoutPanel grid = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 3,
            Margin = new Padding(-4, 0, -4, 0),
            AccessibleName = "Выбор региона игры"
        };
        for (int i = 0; i < 3; i++)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 3));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 3));
        }
        // Option 0 gets the full first row; the rest fill rows 1 and 2 left to right, so options
        // 1, 2 and 3 go to columns 0, 1 and 2 of row 1, and option 4 to column 0 of row 2; seven
        // options fill the declared rows.
        for (int i = 0; i < RegionOption.All.Length; i++)
        {
            // TabIndex follows the order of RegionOption.All.
            var tile = new RegionTile(RegionOption.All[i]) { TabIndex = i };
            tile.CheckedChanged += (_, _) =>
            {
                // Unchecking also raises this event, so only the tile being checked updates the
                // text.
                if (!tile.Checked) return;
                // A region without a country is shown as automatic; otherwise its Id is shown.
                selectedLabel.Text = tile.Option.Country == null ? "Автовыбор" : $"{tile.Option.Id} выбран";
                // While busy, the status shows progress or a result, so it is reset only when
                // idle.
                if (!busy) SetStatus("Готов к запуску", "Выберите регион. Совместимость проверяется перед запуском игры.", Theme.Text);
            };
            regionTiles.Add(tile);
            grid.Controls.Add(tile, i == 0 ? 0 : (i - 1) % 3, i == 0 ? 0 : 1 + (i - 1) / 3);
            if (i == 0) grid.SetColumnSpan(tile, 3);
        }
        regionContent.Controls.Add(grid, 0, 1);
        region.Controls.Add(regionContent);
        main.Controls.Add(region, 0, 1);

        TableLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Margin = new Padding(0, 0, 0, 14)
        };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var hint = MakeLabel("Выберите регион и запустите игру через Steam.", 10F, false, Theme.Muted);
        actions.Controls.Add(hint, 0, 0);
        actions.SetColumnSpan(hint, 2);
        // Only the launch button gets a right margin, which makes the gap between the two buttons.
        launch.Margin = new Padding(0, 0, 10, 0);
        check.Margin = Padding.Empty;
        actions.Controls.Add(launch, 0, 1);
        actions.Controls.Add(check, 1, 1);
        main.Controls.Add(actions, 0, 2);

        SurfacePanel statusPanel = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) };
        TableLayoutPanel statusContent = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Surface, Margin = Padding.Empty };
        statusContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        statusContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        statusTitle.Name = "StatusTitle";
        statusTitle.Dock = DockStyle.Fill;
        statusTitle.AccessibleRole = AccessibleRole.StaticText;
        status.Name = "StatusMessage";
        // With AutoSize off and Dock set to Fill, long messages wrap inside the status panel
        // instead of growing the label.
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        statusContent.Controls.Add(statusTitle, 0, 0);
        statusContent.Controls.Add(status, 0, 1);
        statusPanel.Controls.Add(statusContent);
        main.Controls.Add(statusPanel, 0, 3);

        TableLayoutPanel footer = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
        footer.Controls.Add(MakeLabel("Студия Evredexа Костина (JALSANOR_Game)", 10F, true), 0, 0);
        var link = new LinkLabel
        {
            Name = "StudioLink",
            Text = "kostinlab.example",
            AutoSize = true,
            LinkColor = Theme.Orange,
            ActiveLinkColor = Theme.Text,
            VisitedLinkColor = Theme.Orange,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = Padding.Empty,
            AccessibleName = "Сайт Студии Evredexа Костина — kostinlab.example"
        };
        // The default link is replaced by one covering the whole text; the click handler opens the
        // same address anyway and does not read this link data.
        link.Links.Clear();
        link.Links.Add(0, link.Text.Length, "https://kostinlab.example");
        link.LinkClicked += (_, _) => OpenWebsite("https://kostinlab.example");
        footer.Controls.Add(link, 0, 1);
        main.Controls.Add(footer, 0, 5);
        return viewport;
    }

    /// <summary>
    /// Opens the address through the shell, and turns a failure to start the handler into a status
    /// message instead of an exception.
    /// </summary>
    private void OpenWebsite(string url)
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser; the returned
            // process is disposed at once, and a null result is fine with using.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SetStatus("Не удалось открыть страницу", $"Откройте {url} в браузере.", Theme.Error);
        }
    }

    /// <summary>
    /// An Id that is unknown or missing falls back to the first option, so a stale settings file
    /// still yields a valid tile.
    /// </summary>
    private static RegionOption LoadSelection()
    {
        var id = AppSettings.Read().Region;
        return RegionOption.All.FirstOrDefault(region => region.Id == id) ?? RegionOption.All[0];
    }

    /// <summary>
    /// The with-expression changes only Region and keeps every other setting as it is.
    /// </summary>
    private static void SaveSelection(RegionOption region) =>
        AppSettings.Update(value => value with { Region = region.Id });

    private void SetStatus(string title, string message, Color color)
    {
        statusTitle.Text = title;
        statusTitle.ForeColor = color;
        status.Text = message;
        // Title and message are joined so a screen reader hears both from one control.
        status.AccessibleName = $"{title}. {message}";
    }

    /// <summary>
    /// Disabling the tiles as well as the buttons means SelectedRegion cannot change while an
    /// operation runs.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        launch.Enabled = check.Enabled = !value;
        launch.Text = value ? "Подождите…" : "Запустить PUBG";
        foreach (var tile in regionTiles) tile.Enabled = !value;
        UseWaitCursor = value;
    }

    /// <summary>
    /// Shared by both buttons: start true launches the game after the checks, and false runs only
    /// the checks and reports the result.
    /// </summary>
    private async Task ExecuteAsync(bool start)
    {
        // Drops a second click, or a call made during an update, while work is running.
        if (busy) return;
        // Read before the tiles are disabled, and reused for saving, launching and reporting even
        // if the tiles change later.
        RegionOption region = SelectedRegion;
        SetBusy(true);
        try
        {
            // Known preconditions throw InvalidOperationException so they reach the same catch
            // block, which builds the message shown to the user.
            if (LauncherCore.GameIsRunning())
                throw new InvalidOperationException("PUBG уже запущен. Закройте игру перед выбором региона.");

            Installation installation = LauncherCore.DetectInstallation()
                ?? throw new InvalidOperationException("Steam и установленный PUBG не найдены. Проверьте установку через Steam.");
            SetStatus("Проверяю совместимость…", "Проверяю установленную игру и возможность выбора региона.", Theme.Orange);

            // The probe runs only for a region with a country; automatic mode passes a null probe
            // to Launch.
            LobbySupport? probe = null;
            if (region.Country != null)
                probe = await LauncherCore.ProbeAsync(installation, lifetime.Token);
            // The form may be closed during the await; returning here skips saving and touching
            // disposed controls, and the finally block checks IsDisposed as well.
            if (IsDisposed) return;

            // The choice is saved only after the checks pass, whether or not the game is started.
            SaveSelection(region);
            if (start)
            {
                LauncherCore.Launch(installation, region, probe);
                SetStatus(
                    "Запуск передан Steam",
                    region.Country == null
                        ? "PUBG запускается в автоматическом режиме."
                        : $"Выбран регион {region.Id}. Дождитесь входа через Steam.",
                    Theme.Green);
                // The statistics call is not awaited; failures there never affect the status
                // shown.
                _ = ReportEventQuietlyAsync("launch_success", region.Id);
            }
            else
            {
                SetStatus(
                    "Проверка пройдена",
                    region.Country == null
                        ? "Steam и PUBG найдены. Игра готова к запуску."
                        : $"Игра готова к запуску с регионом {region.Id}.",
                    Theme.Green);
                _ = ReportEventQuietlyAsync("compatibility_success", region.Id);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AppFailure failure = ErrorDetails.Describe(exception);
            if (!IsDisposed)
                SetStatus(failure.Title, failure.DisplayText, Theme.Error);
            // Reported even when the form is gone, with the failure code from ErrorDetails.
            _ = ReportEventQuietlyAsync("error", region.Id, failure.Code);
        }
        finally
        {
            if (!IsDisposed)
                SetBusy(false);
        }
    }

    /// <summary>
    /// Puts the window into a fixed sample state: "ready" leaves it untouched; the other states
    /// check the EU tile, which must exist, since Single throws otherwise.
    /// </summary>
    internal void PreviewState(string state)
    {
        if (state == "ready") return;
        regionTiles.Single(tile => tile.Option.Id == "EU").Checked = true;
        // Only "busy" disables the controls; "success", "error" and an unknown state leave them
        // enabled.
        SetBusy(state == "busy");
        switch (state)
        {
            case "busy": SetStatus("Проверяю совместимость…", "Проверяю установленную игру и возможность выбора региона.", Theme.Orange); break;
            case "success": SetStatus("Проверка пройдена", "Игра готова к запуску с регионом EU.", Theme.Green); break;
            case "error":
                // The error sample runs a 503 HttpRequestException through the same
                // ErrorDetails.Describe path as real failures.
                var failure = ErrorDetails.Describe(new HttpRequestException("Service unavailable").WithStatus(System.Net.HttpStatusCode.ServiceUnavailable));
                SetStatus(failure.Title, failure.DisplayText, Theme.Error);
                break;
            // An unknown state throws only after the EU tile and the idle state have already been
            // set.
            default: throw new ArgumentException("Неизвестное состояние предпросмотра.");
        }
    }

    /// <summary>
    /// Runs each time a handle is created, so a recreated handle gets the attribute again; it
    /// passes the value 1 for attribute 20.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int dark = 1;
        DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The constructor's minimum size is scaled again by DPI: at 144 DPI it becomes 1380 by
        // 810.
        MinimumSize = new Size((int)(920F * DeviceDpi / 96F), (int)(540F * DeviceDpi / 96F));
        var workingArea = Screen.FromControl(this).WorkingArea;
        // Keeps the window 24 pixels smaller than the working area in each direction, then
        // re-centres it because the size may have changed.
        Size = new Size(Math.Min(Width, workingArea.Width - 24), Math.Min(Height, workingArea.Height - 24));
        CenterToScreen();
    }

    /// <summary>
    /// Ping refresh and first-run reporting run unawaited; only the update check is awaited, so its
    /// dialog appears once the window is visible.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!backgroundServices)
            return;
        _ = ReportFirstRunQuietlyAsync();
        _ = RefreshPingsPeriodicallyAsync();
        await CheckForUpdatesQuietlyAsync();
    }

    /// <summary>
    /// Measures once right away, then on every 10-second boundary until lifetime is cancelled.
    /// </summary>
    private async Task RefreshPingsPeriodicallyAsync()
    {
        // .NET Framework has no PeriodicTimer: each wait ends at the next multiple of 10 s since the
        // start, as its ticks did.
        var clock = Stopwatch.StartNew();
        var period = TimeSpan.FromSeconds(10).Ticks;
        async Task<bool> WaitForNextTickAsync(CancellationToken token)
        {
            // Waits only up to the next boundary: a pass ending at 13.2 s waits 6.8 s, and one
            // ending at 25 s waits until 30 s, so a slow pass skips missed ticks instead of
            // repeating them.
            await Task.Delay(TimeSpan.FromTicks(period - clock.Elapsed.Ticks % period), token);
            return true;
        }
        try
        {
            await MeasurePingsQuietlyAsync();
            // The helper always returns true, so the loop ends only when cancellation throws.
            while (await WaitForNextTickAsync(lifetime.Token))
                await MeasurePingsQuietlyAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Measures all supported tiles at once, so a pass takes about as long as its slowest region.
    /// </summary>
    private async Task MeasurePingsQuietlyAsync()
    {
        try
        {
            await Task.WhenAll(regionTiles
                .Where(tile => PingEstimator.Supports(tile.Option.Id))
                .Select(async tile =>
                {
                    var ping = await PingEstimator.MeasureAsync(tile.Option.Id, lifetime.Token);
                    // A result that arrives after closing is dropped instead of being written to a
                    // disposed tile.
                    if (!IsDisposed && !lifetime.IsCancellationRequested)
                        tile.SetApproximatePing(ping);
                }));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task ReportFirstRunQuietlyAsync()
    {
        // Network, cancellation, file and access errors are ignored so statistics never reach the
        // user; other exception types are not caught here.
        try { await PrivateStatistics.ReportFirstRunAsync(lifetime.Token); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every caller discards the returned task, so this method never blocks an operation; errorCode
    /// is passed only for failures.
    /// </summary>
    private async Task ReportEventQuietlyAsync(string eventName, string region, string? errorCode = null)
    {
        try { await PrivateStatistics.ReportEventAsync(eventName, region, errorCode, lifetime.Token); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Checks for a release and, if the user agrees, downloads it, replaces the program and closes
    /// the window.
    /// </summary>
    private async Task CheckForUpdatesQuietlyAsync()
    {
        // Busy is cleared only if this method set it, so a running check or launch keeps it.
        var updating = false;
        try
        {
            var release = await UpdateService.CheckAsync(lifetime.Token);
            // A null release means there is nothing to install.
            if (release is null || IsDisposed) return;
            if (MessageBox.Show(
                    this,
                    $"Доступна версия {release.Version}. Программа скачает подписанное обновление, заменит EXE и перезапустится.\n\n{release.Notes}",
                    "Обновление JALSANOR Buster for PUBG",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return;

            // Waits for a running check or launch to end, so the update never replaces the EXE
            // while it runs, and the two never share the busy state.
            while (busy) await Task.Delay(100, lifetime.Token);
            // The update takes the busy state only after the wait above, so it never interleaves
            // with a check or launch.
            SetBusy(true);
            updating = true;
            SetStatus("Скачиваю обновление…", $"Проверяю подпись и контрольную сумму версии {release.Version}.", Theme.Orange);
            await UpdateService.DownloadAndRestartAsync(release, lifetime.Token);
            // Reached only when DownloadAndRestartAsync returns without throwing; closing the form
            // cancels lifetime and stops the other loops.
            Close();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            var failure = ErrorDetails.DescribeUpdate(exception);
            if (!IsDisposed)
                SetStatus("Обновление не установлено", $"{failure.DisplayText}\nТекущей версией можно продолжать пользоваться.", Theme.Error);
            // Reports whatever region is selected now, since no region belongs to the update.
            _ = ReportEventQuietlyAsync("update_error", SelectedRegion.Id, failure.Code);
        }
        finally
        {
            if (updating && !IsDisposed) SetBusy(false);
        }
    }

    /// <summary>
    /// Cancels lifetime a second time if FormClosed already did, which is harmless, and frees the
    /// owned logo copy.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lifetime.Cancel();
            logo.Dispose();
        }
        base.Dispose(disposing);
    }
}
