/*
 * Runs a single-instance borderless launcher window that first checks a remote manifest for a
 * newer build, downloads and verifies its installer, and stages it. After the window closes, Main
 * starts the staged build and commits it only once that build proves it can start, or relaunches
 * this one with rollback flags. When no update is taken, the launcher starts or reuses a bundled
 * node service on a loopback port and points an embedded WebView2 at its launcher page. It then
 * exchanges string messages with that page for window commands, theme, preferences, queue balloons
 * and in-window update retries. The static Origin is shared by startup, navigation filtering and
 * message checks, and it changes once the service announces its real port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;

sealed class Launcher : Form
{
    /// <summary>
    /// Computed once when the type loads, from the port rules in LocalOrigin. EnsureLocalService
    /// overwrites it when a freshly started service announces another port, and IsLocal compares
    /// against whatever value it holds at the time.
    /// </summary>
    static string Origin = LocalOrigin();
    /// <summary>
    /// The installation root is the parent of the running build's directory, so each build lives in
    /// a subfolder; ImportOldPreferences scans those subfolders and RunSetup passes this path to
    /// the installer.
    /// </summary>
    static readonly string Installation = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

    const string LocalPortFile = "local-service-port.txt";
    const int WindowWidth = 1250;
    const int WindowHeight = 825;
    /// <summary>
    /// Kept at the installation root rather than in a build folder, so every build under the root
    /// reads and writes the same file.
    /// </summary>
    static readonly string PreferencesPath = Path.Combine(Installation, "launcher-preferences.json");
    static readonly string PaletteFile = Path.Combine(BrandPaths.LocalData, "Braderex Studio", "palette.txt");
    readonly WebView2 view = new WebView2();
    readonly StartupPanel splash = new StartupPanel();
    readonly Label startupStatus = new Label();
    readonly StartupProgress updateProgress = new StartupProgress { Visible = false };
    readonly Button retry = new Button();
    readonly Button close = new Button();
    /// <summary>
    /// Gives WebView creation and the first page load 24 seconds. Initialize starts it just before
    /// the environment is created, ShowLauncher or ShowStartupError stops it, and a tick shows the
    /// error view with retry.
    /// </summary>
    readonly System.Windows.Forms.Timer startupDeadline = new System.Windows.Forms.Timer { Interval = 24000 };
    NotifyIcon queueNotification;
    /// <summary>
    /// webViewConfigured keeps WebView handlers from being attached again when Initialize reruns;
    /// launcherShown marks that the splash has given way to the full window; minimized is the last
    /// visibility state posted to the page; startupRecorded lets only the first healthy ready
    /// message write status files.
    /// </summary>
    bool webViewConfigured, launcherShown, updateAvailable, retryingUpdate, startupInProgress, minimized, startupRecorded;
    string updateFailure;
    /// <summary>
    /// Set only after TryUpdateLauncher has staged a build; Main reads these two fields after the
    /// message loop ends and, when they are set, finishes the update with the kept installer path.
    /// </summary>
    LauncherRelease stagedUpdate;
    string stagedInstaller;
    /// <summary>
    /// The node process this window started and adopted; ReleaseService closes its input and
    /// disposes the handle when it is replaced or the form closes.
    /// </summary>
    Process managedService;
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr parameter, IntPtr data);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint parameter, out int value, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern uint GetDpiForWindow(IntPtr hwnd);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool RemoveFontResourceEx(string path, uint flags, IntPtr reserved);

    [STAThread]
    static void Main(string[] args)
    {
        // Wrapped because the export may be missing from user32.dll; in that case the process
        // keeps its default DPI mode.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
        catch (EntryPointNotFoundException) { }
        // Assigning replaces the whole protocol set, so the manifest and installer requests offer
        // TLS 1.2 only.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var root = BrandPaths.LocalData; var parent = Directory.GetParent(Installation);
        // Each legacy name is passed to BrandPaths.MigrateData against the local data root with
        // the flag false. When the installation folder itself carries the current or the older
        // brand name, it is also passed against the legacy-named sibling folder next to the
        // installation, with the flag true.
        foreach (var old in new[] { "EM" + " Studio", "HassleWorkshop", "Hassle Workshop" })
        {
            BrandPaths.MigrateData(Path.Combine(root, old), Path.Combine(root, "Braderex Studio"), false);
            if (parent != null && (string.Equals(Path.GetFileName(Installation), "Braderex Studio", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(Installation), "EM" + " Studio", StringComparison.OrdinalIgnoreCase))) BrandPaths.MigrateData(Path.Combine(parent.FullName, old), Installation, true);
        }
        // Runs on a pool thread so the retry sleeps in CleanTransition do not hold up the window.
        if (args.Contains("--finish-update")) Task.Run(CleanTransition);
        LauncherRelease stagedUpdate = null;
        string stagedInstaller = null;
        // The mutex name is derived from the installation path, so one launcher runs per
        // installation; a second start that cannot take it at once returns without showing
        // anything.
        using (var singleInstance = new Mutex(false, InstallationLock.Name(Installation, "Launcher")))
        {
            // An AbandonedMutexException still gives this thread ownership, so startup continues
            // as if WaitOne had succeeded.
            try { if (!singleInstance.WaitOne(0)) return; }
            catch (AbandonedMutexException) { }
            // The staged fields are copied out before the form is disposed at the end of the using
            // block.
            try { using (var form = new Launcher()) { Application.Run(form); stagedUpdate = form.stagedUpdate; stagedInstaller = form.stagedInstaller; } }
            finally { singleInstance.ReleaseMutex(); }
        }
        // Runs only after the mutex has been released and the window is gone, so the staged build
        // can start while this process waits for its marker.
        if (stagedUpdate != null) FinishStagedUpdate(stagedUpdate, stagedInstaller);
    }

    /// <summary>
    /// Proves the staged build can start before committing it. The candidate is launched with
    /// --update-probe and a fresh nonce, and its ShowLauncher writes update-ready-&lt;nonce&gt;.txt
    /// into its own directory once its page reports healthy. Only when that marker appears within
    /// 55 seconds while the probe is still running is the installer run with --commit-update. Any
    /// caught failure writes the build id to launcher-update-rejected.txt, logs a rollback and
    /// restarts this executable with --skip-update; the marker and installer are deleted either
    /// way.
    /// </summary>
    static void FinishStagedUpdate(LauncherRelease release, string installer)
    {
        var candidate = Path.Combine(BrandPaths.Target(Installation), release.Build, BrandPaths.Executable);
        // A new nonce for each attempt means a marker left by an earlier probe cannot satisfy this
        // wait.
        var nonce = Guid.NewGuid().ToString("N");
        var marker = Path.Combine(Path.GetDirectoryName(candidate), "update-ready-" + nonce + ".txt");
        var committed = false;
        try
        {
            using (var startup = Process.Start(new ProcessStartInfo(candidate, "--update-probe " + nonce) { UseShellExecute = false }))
            {
                // If the marker never came or the commit threw, the finally kills the probe; after
                // a successful commit the probe is left running as the new launcher.
                try
                {
                    // The loop polls every 150 ms and ends on the marker, on probe exit or at 55
                    // seconds; the check after it tells these cases apart.
                    var startupTimer = Stopwatch.StartNew();
                    while (!File.Exists(marker) && !startup.HasExited && startupTimer.Elapsed < TimeSpan.FromSeconds(55)) Thread.Sleep(150);
                    if (startup.HasExited || !File.Exists(marker)) throw new InvalidDataException("new-launcher-startup");
                    RunSetup(installer, "--commit-update", release);
                    committed = true;
                }
                finally { if (!committed) StopProcess(startup); }
            }
            // Reached only after a successful commit, because any failure above jumps to the
            // catch.
            RecordUpdate("complete", release.Build);
        }
        catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is Win32Exception || error is InvalidOperationException)
        {
            // Records the build id so the next automatic update check skips this exact build;
            // write failures are ignored so the rollback relaunch still happens.
            try { File.WriteAllText(Path.Combine(Installation, "launcher-update-rejected.txt"), release.Build); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // InvalidDataException messages are the short codes thrown here, such as
            // new-launcher-startup or installer-exit-3; other errors log only their type name.
            RecordUpdate("rollback", error is InvalidDataException ? error.Message : error.GetType().Name);
            // The using disposes only the Process handle; the restarted launcher keeps running
            // and, through --skip-update, reports rollback to its page.
            using (Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--skip-update") { UseShellExecute = false })) { }
        }
        finally { DeleteTemporary(marker); DeleteTemporary(installer); }
    }

    /// <summary>
    /// Kills a process that is still running and waits up to five seconds. Exceptions raised when
    /// it exits between the check and Kill, or when access is refused, are swallowed.
    /// </summary>
    static void StopProcess(Process process)
    {
        if (process == null || process.HasExited) return;
        try
        {
            process.Kill();
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// Runs the installer with the arguments &lt;command&gt; "&lt;installation&gt;" &lt;build&gt;
    /// &lt;version&gt;. A run longer than 180 seconds becomes installer-timeout, and any nonzero
    /// exit code N becomes installer-exit-N; callers map these codes to failure words.
    /// </summary>
    static void RunSetup(string installer, string command, LauncherRelease release)
    {
        // The trailing separator is trimmed because a backslash just before the closing quote
        // would escape it under Windows command-line parsing and merge the next arguments into the
        // path.
        var arguments = command + " \"" + Installation.TrimEnd(Path.DirectorySeparatorChar) + "\" " + release.Build + " " + release.Version;
        using (var setup = Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = false, CreateNoWindow = true }))
        {
            if (!setup.WaitForExit(180000)) { StopProcess(setup); throw new InvalidDataException("installer-timeout"); }
            if (setup.ExitCode != 0) throw new InvalidDataException("installer-exit-" + setup.ExitCode);
        }
    }

    /// <summary>
    /// Deletes a file if present and ignores I/O and access errors; a null path is a no-op, which
    /// is the case for an installer path already handed over.
    /// </summary>
    static void DeleteTemporary(string path)
    {
        if (path == null) return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes leftover Workshop.exe and EM Studio.exe files, but only those that
    /// BrandPaths.IsBridge accepts. It checks the current build directory and, when the build sits
    /// under a folder named EM Studio, the same-named build folder under each legacy root beside
    /// it. Such a legacy directory is removed once it is empty; the current one never is.
    /// </summary>
    static void CleanTransition()
    {
        var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        var directories = new List<string> { current.FullName };
        if (string.Equals(current.Parent.Name, "EM" + " Studio", StringComparison.OrdinalIgnoreCase) && current.Parent.Parent != null)
            foreach (var root in new[] { "HassleWorkshop", "Hassle Workshop" }) directories.Add(Path.Combine(current.Parent.Parent.FullName, root, current.Name));
        foreach (var directory in directories)
        foreach (var name in new[] { "Workshop.exe", "EM" + " Studio.exe" })
        {
            var path = Path.Combine(directory, name);
            // Up to 20 attempts 200 ms apart, about four seconds, cover a file still locked by an
            // exiting process; an access error or a file IsBridge rejects ends the attempts at
            // once.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    if (!BrandPaths.IsBridge(path)) break;
                    File.Delete(path);
                    if (directory != current.FullName && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
                    break;
                }
                catch (IOException) { Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { break; }
            }
        }
    }

    /// <summary>
    /// Splash background that scales the embedded artwork to cover the whole panel, cropping the
    /// overflow evenly, and lays a vertical darkening gradient over it whose colours depend on
    /// Vice. For a 400×232 panel and an 800×600 image, the scale is max(0.5, 0.387) = 0.5, which
    /// gives 400×300 drawn at y = -34.
    /// </summary>
    sealed class StartupPanel : Panel
    {
        readonly Bitmap artwork;
        internal bool Vice { get; set; }
        internal StartupPanel()
        {
            DoubleBuffered = true;
            // The image is copied into a new Bitmap so the stream and decoded image can be
            // disposed at once; an Image from Image.FromStream needs its stream kept open.
            using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("EMStudioStartupArtwork"))
            using (var image = Image.FromStream(stream)) artwork = new Bitmap(image);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ClientSize.Width == 0 || ClientSize.Height == 0) return;
            var scale = Math.Max(Width / (float)artwork.Width, Height / (float)artwork.Height);
            var imageWidth = artwork.Width * scale; var imageHeight = artwork.Height * scale;
            e.Graphics.DrawImage(artwork, (Width - imageWidth) / 2, (Height - imageHeight) / 2, imageWidth, imageHeight);
            using (var shade = new LinearGradientBrush(ClientRectangle, Vice ? Color.FromArgb(160, 105, 51, 87) : Color.FromArgb(170, 15, 17, 22), Vice ? Color.FromArgb(246, 30, 23, 49) : Color.FromArgb(248, 15, 17, 22), LinearGradientMode.Vertical)) e.Graphics.FillRectangle(shade, ClientRectangle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) artwork.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Thin custom progress bar. Value is clamped to 0–100 and mirrored into the accessible
    /// description, and painting fills a left-aligned slice with a horizontal gradient from
    /// ForeColor to EndColor. At width 304 and value 25 the slice is Math.Round(76.0) = 76 pixels;
    /// at 0 nothing is filled and BackColor shows.
    /// </summary>
    sealed class StartupProgress : Control
    {
        int value;
        internal Color EndColor { get; set; }
        internal int Value
        {
            get { return value; }
            set { this.value = Math.Min(100, Math.Max(0, value)); AccessibleDescription = this.value + "%"; Invalidate(); }
        }

        internal StartupProgress()
        {
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.ProgressBar;
            AccessibleName = "Загрузка обновления";
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var fill = (int)Math.Round(Width * Value / 100d);
            if (fill <= 0 || Height == 0) return;
            using (var brush = new LinearGradientBrush(ClientRectangle, ForeColor, EndColor, LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(brush, 0, 0, fill, Height);
        }
    }

    /// <summary>
    /// Label that reveals its text from the centre outward when the SystemParametersInfo query made
    /// once in the constructor succeeds with a nonzero result. A 16 ms timer eases visibleFraction
    /// as 1 − (1 − t)³ over 620 ms, and painting clips to a centred band of that share of the text
    /// width. At 310 ms t is 0.5 and the fraction is 0.875; with animationsEnabled false the
    /// fraction stays 1 and the text draws in full.
    /// </summary>
    sealed class StartupHeading : Label
    {
        readonly bool animationsEnabled;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 16 };
        readonly Stopwatch elapsed = new Stopwatch();
        double visibleFraction = 1;

        internal StartupHeading()
        {
            DoubleBuffered = true;
            int animated;
            animationsEnabled = SystemParametersInfo(0x1042, 0, out animated, 0) && animated != 0;
            // Starts hidden only when the animation will run, so without it the heading shows from
            // the first paint.
            if (animationsEnabled) visibleFraction = 0;
            timer.Tick += delegate(object sender, EventArgs e)
            {
                var progress = Math.Min(1, elapsed.Elapsed.TotalMilliseconds / 620);
                visibleFraction = 1 - Math.Pow(1 - progress, 3);
                if (progress >= 1) timer.Stop();
                Invalidate();
            };
        }

        internal void Reveal()
        {
            // Does nothing unless animation is enabled and the label is visible, so a hidden
            // heading never starts the timer.
            if (!animationsEnabled || !Visible) return;
            visibleFraction = 0;
            elapsed.Restart();
            timer.Start();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (visibleFraction < 1)
            {
                var fullWidth = TextRenderer.MeasureText(Text, Font).Width;
                var visibleWidth = (int)Math.Ceiling(fullWidth * visibleFraction);
                // Because of the ceiling, the width is zero only while the fraction is still 0 or
                // the text measures zero wide, and then nothing is drawn.
                if (visibleWidth == 0) return;
                e.Graphics.SetClip(new Rectangle((Width - visibleWidth) / 2, 0, visibleWidth, Height), CombineMode.Intersect);
            }
            // PreserveGraphicsClipping makes TextRenderer respect the band clip set above.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping);
        }

        protected override void OnVisibleChanged(EventArgs e) { if (!Visible && timer != null) timer.Stop(); base.OnVisibleChanged(e); }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Builds the 400×232 borderless splash from the saved palette: the palette file wins, then a
    /// palette value found in the preferences text, then vice. The WebView is added first and the
    /// splash on top of it, so the splash covers the WebView until ShowLauncher hides the splash
    /// and resizes the window. Initialize runs on Load and again from the retry button.
    /// </summary>
    Launcher()
    {
        var palette = ReadPalette();
        if (String.IsNullOrEmpty(palette))
        {
            // A regex rather than a JSON parser takes the first "palette": "name" pair with a
            // lowercase name; {"palette":"mint"} yields mint, while a name ValidPalette rejects
            // falls back to vice.
            var match = Regex.Match(ReadPreferences() ?? "", "\"palette\"\\s*:\\s*\"([a-z]+)\"");
            palette = match.Success && ValidPalette(match.Groups[1].Value) ? match.Groups[1].Value : "vice";
        }
        var vice = palette == "vice"; var accent = StartupAccent(palette);
        splash.Vice = vice;
        updateProgress.BackColor = vice ? Color.FromArgb(78, 51, 79) : Color.FromArgb(49, 55, 66);
        updateProgress.ForeColor = vice ? Color.FromArgb(255, 220, 155) : ControlPaint.Light(accent);
        updateProgress.EndColor = vice ? Color.FromArgb(210, 164, 255) : accent;
        var fontFamily = "Bahnschrift"; string fontFile = Path.Combine(RuntimeDirectory(AppDomain.CurrentDomain.BaseDirectory), "public", "fonts", "GtaArtDeco-Regular.ttf");
        // The private font is registered only for the vice palette, only if the file exists and
        // only if registration returns nonzero; the Disposed handler removes that registration
        // with the same flag.
        if (vice && File.Exists(fontFile) && AddFontResourceEx(fontFile, 0x10, IntPtr.Zero) != 0)
        {
            fontFamily = "GTAArtDeco"; Disposed += delegate { RemoveFontResourceEx(fontFile, 0x10, IntPtr.Zero); };
        }
        Font = new Font(fontFamily, 9F);
        Text = "Braderex Studio";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.None; ClientSize = new Size(400, 232);
        BackColor = vice ? Color.FromArgb(32, 20, 40) : Color.FromArgb(17, 19, 23);
        view.Dock = DockStyle.Fill; view.DefaultBackgroundColor = BackColor; view.Visible = true; Controls.Add(view);
        splash.Dock = DockStyle.Fill; splash.BackColor = BackColor;
        Bitmap startupLogo;
        using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("BraderexStudioStartupLogo"))
        using (var image = Image.FromStream(stream)) startupLogo = new Bitmap(image);
        var logo = new PictureBox { Image = startupLogo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        logo.Disposed += delegate { startupLogo.Dispose(); };
        logo.SetBounds(170, 23, 60, 60);
        var heading = new StartupHeading { Text = "Braderex Studio", ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font(fontFamily, 17F, vice ? FontStyle.Regular : FontStyle.Bold) };
        heading.SetBounds(24, 90, 352, 36);
        startupStatus.Text = "Проверяем обновления лаунчера…"; startupStatus.ForeColor = vice ? Color.FromArgb(255, 234, 224) : Color.FromArgb(226, 231, 240); startupStatus.BackColor = Color.Transparent;
        startupStatus.TextAlign = ContentAlignment.MiddleCenter; startupStatus.SetBounds(26, 128, 348, 44);
        updateProgress.SetBounds(48, 179, 304, 8);
        // The retry button reuses Initialize, whose startupInProgress guard ignores clicks while a
        // run is active.
        retry.Text = "Повторить"; retry.SetBounds(87, 181, 108, 29); retry.Visible = false; retry.Click += Initialize;
        close.Text = "Закрыть"; close.SetBounds(204, 181, 108, 29); close.Visible = false; close.Click += delegate { Close(); };
        retry.FlatStyle = close.FlatStyle = FlatStyle.Flat; retry.FlatAppearance.BorderSize = close.FlatAppearance.BorderSize = 0;
        retry.BackColor = accent; retry.ForeColor = Color.FromArgb(20, 27, 54); close.BackColor = vice ? Color.FromArgb(80, 55, 81) : Color.FromArgb(48, 55, 71); close.ForeColor = Color.FromArgb(243, 245, 249);
        splash.Controls.AddRange(new Control[] { logo, heading, startupStatus, updateProgress, retry, close });
        // BringToFront keeps the splash above the WebView whatever the add order.
        Controls.Add(splash); splash.BringToFront();
        startupDeadline.Tick += delegate { ShowStartupError(); };
        Shown += delegate { heading.Reveal(); };
        Load += Initialize;
    }

    /// <summary>
    /// Maps palette names to the splash accent colour. Names without a case, including blue, which
    /// ValidPalette accepts, and the empty string get the default colour.
    /// </summary>
    static Color StartupAccent(string palette)
    {
        switch (palette)
        {
            case "signal": return Color.FromArgb(172, 245, 110);
            case "mint": return Color.FromArgb(122, 225, 194);
            case "emerald": return Color.FromArgb(85, 214, 138);
            case "turquoise": return Color.FromArgb(81, 217, 227);
            case "sky": return Color.FromArgb(117, 191, 255);
            case "violet": return Color.FromArgb(199, 135, 251);
            case "fuchsia": return Color.FromArgb(234, 143, 221);
            case "rose": return Color.FromArgb(255, 168, 189);
            case "coral": return Color.FromArgb(255, 161, 132);
            case "amber": return Color.FromArgb(243, 189, 103);
            case "silver": return Color.FromArgb(201, 209, 223);
            case "vice": return Color.FromArgb(255, 172, 199);
            default: return Color.FromArgb(164, 181, 255);
        }
    }

    /// <summary>
    /// The two DwmSetWindowAttribute calls pass fixed attribute ids and values and ignore the
    /// results, so an attribute the system rejects leaves the frame unchanged.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int cornerPreference = 2; DwmSetWindowAttribute(Handle, 33, ref cornerPreference, sizeof(int));
        int borderColor = -2; DwmSetWindowAttribute(Handle, 34, ref borderColor, sizeof(int));
    }

    /// <summary>
    /// Converts 96-DPI units to pixels for this window's DPI; for example, 1250 at 144 DPI is 1875.
    /// When the query returns 0 or the export is missing, the units come back unchanged.
    /// </summary>
    int Pixels(int units)
    {
        try
        {
            var dpi = GetDpiForWindow(Handle);
            if (dpi != 0) return (int)Math.Round(units * (double)dpi / 96);
        }
        catch (EntryPointNotFoundException) { }
        return units;
    }

    /// <summary>
    /// Fits the 1250×825 design size into an area without ever enlarging it. At 96 DPI in a
    /// 1000×800 working area the scale is min(1, 0.8, 0.97) = 0.8, which gives 1000×660 with both
    /// sides floored.
    /// </summary>
    Size WindowSizeFor(Rectangle area)
    {
        var nativeWidth = Pixels(WindowWidth); var nativeHeight = Pixels(WindowHeight);
        var scale = Math.Min(1, Math.Min((double)area.Width / nativeWidth, (double)area.Height / nativeHeight));
        return new Size((int)Math.Floor(nativeWidth * scale), (int)Math.Floor(nativeHeight * scale));
    }

    /// <summary>
    /// Once the full window is shown, message 0x2E0 is handled here and not passed on. The LParam
    /// rectangle is read as suggested bounds, and in Normal state the window takes the
    /// WindowSizeFor size of the working area containing it and is clamped inside that area. With a
    /// suggested left of 1900, a right edge of 1920 and a width of 1000, the new left is max(area
    /// left, min(1900, 920)) = 920; in other states the message is only answered.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == 0x2E0 && launcherShown)
        {
            var suggested = (NativeRect)Marshal.PtrToStructure(message.LParam, typeof(NativeRect));
            if (WindowState == FormWindowState.Normal)
            {
                var screenArea = Screen.FromRectangle(Rectangle.FromLTRB(suggested.Left, suggested.Top, suggested.Right, suggested.Bottom)).WorkingArea;
                var size = WindowSizeFor(screenArea);
                Bounds = new Rectangle(Math.Max(screenArea.Left, Math.Min(suggested.Left, screenArea.Right - size.Width)), Math.Max(screenArea.Top, Math.Min(suggested.Top, screenArea.Bottom - size.Height)), size.Width, size.Height);
            }
            message.Result = IntPtr.Zero;
        }
        else base.WndProc(ref message);
    }

    /// <summary>
    /// Runs the whole startup sequence: update check, local service, WebView environment and first
    /// navigation. If an update was staged, the form closes so Main can finish it. Any exception is
    /// written to startup-error.txt and switches the splash to the error view, and the finally
    /// clears startupInProgress so retry can run it again.
    /// </summary>
    async void Initialize(object sender, EventArgs args)
    {
        if (startupInProgress) return;
        startupInProgress = true;
        retry.Visible = close.Visible = false;
        startupStatus.Text = "Проверяем обновления лаунчера…";
        try
        {
            // True means a build was staged; closing ends Application.Run, and Main then finishes
            // the update.
            if (await TryUpdateLauncher()) { Close(); return; }
            startupStatus.Text = "Запускаем лаунчер…";
            await EnsureLocalService();
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            bool hasNodeRuntime = File.Exists(Path.Combine(RuntimeDirectory(directory), "node.exe"));
            // hasNodeRuntime is true when RuntimeDirectory finds node.exe, either in runtime or in
            // the build folder itself. In that case the user data folder is ../WebView at the
            // installation root; otherwise it is WebView inside the build.
            var data = Path.GetFullPath(Path.Combine(directory, hasNodeRuntime ? "../WebView" : "WebView"));
            // Started before environment creation so that a hang there also ends in the error view
            // after 24 seconds.
            startupDeadline.Start();
            // A retry keeps the environment the view was initialised with, which it alone accepts.
            var environment = view.CoreWebView2?.Environment ?? await CoreWebView2Environment.CreateAsync(null, data);
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            var savedPreferences = ReadPreferences();
            // Preferences come from the file when it has content; otherwise ImportOldPreferences
            // runs, but only on first configuration. The import must happen before the handlers
            // below are attached, because Navigate would cancel its import pages. Both sources
            // yield &preferences=... parameters ready to append.
            var preferences = !String.IsNullOrEmpty(savedPreferences) ? "&preferences=" + Uri.EscapeDataString(savedPreferences) : !webViewConfigured ? await ImportOldPreferences(core) : "";
            // Runs once per form, because Initialize can rerun after a retry and attaching again
            // would duplicate every handler.
            if (!webViewConfigured)
            {
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.NavigationStarting += Navigate;
                core.NewWindowRequested += OpenWindow;
                core.WebMessageReceived += WindowCommand;
                core.NavigationCompleted += delegate(object viewSender, CoreWebView2NavigationCompletedEventArgs result)
                {
                    // A failed navigation while the splash is still up means the page never
                    // loaded, so the error view is shown; failures after that are ignored.
                    if (splash.Visible && !result.IsSuccess) ShowStartupError();
                };
                Resize += delegate(object windowSender, EventArgs resize) { SendWindowVisibility(); };
                webViewConfigured = true;
            }
            startupStatus.Text = "Открываем лаунчер…";
            // --v2 on the command line selects the second launcher page; Navigate allows only
            // these two paths.
            bool useV2 = Array.IndexOf(Environment.GetCommandLineArgs(), "--v2") >= 0;
            string path = useV2 ? "/launcher-v2" : "/launcher";
            var referral = BrandPaths.ReadReferral(Installation);
            // The query is assembled in a fixed order, for example
            // ?theme=mint&launcherUpdate=1&launcherUpdateStatus=rollback&preferences=…. theme is
            // empty when no valid palette file exists, and the status words come from a fixed set
            // and are sent unescaped, while preferences and referral are escaped.
            core.Navigate(Origin + path + "?theme=" + ReadPalette() + (updateAvailable ? "&launcherUpdate=1" : "") + (updateFailure == null ? "" : "&launcherUpdateStatus=" + updateFailure) + preferences + (referral.Length == 0 ? "" : "&referral=" + Uri.EscapeDataString(referral)));
        }
        catch (Exception error) { try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup-error.txt"), error.ToString()); } catch (IOException) { } catch (UnauthorizedAccessException) { } ShowStartupError(); }
        finally { startupInProgress = false; }
    }

    /// <summary>
    /// Shared by the deadline timer, the navigation failure handler and Initialize's catch;
    /// stopping the deadline keeps the timer from firing again while the retry and close buttons
    /// are shown.
    /// </summary>
    void ShowStartupError()
    {
        startupDeadline.Stop();
        updateProgress.Visible = false;
        startupStatus.Text = "Не удалось открыть окно Braderex Studio.\nПопробуйте запустить лаунчер снова.";
        retry.Visible = close.Visible = true;
    }

    /// <summary>
    /// Posts window-hidden or window-visible only when the minimized state actually changes, and
    /// only after the full launcher is shown with a live WebView; Resize calls it on every size
    /// change.
    /// </summary>
    void SendWindowVisibility()
    {
        var hidden = WindowState == FormWindowState.Minimized;
        if (hidden == minimized || !launcherShown || view.CoreWebView2 == null) return;
        minimized = hidden; view.CoreWebView2.PostWebMessageAsString(hidden ? "window-hidden" : "window-visible");
    }

    /// <summary>
    /// Handles ready and ready-error from the page. The first call of either kind swaps the splash
    /// for the WebView and sizes and centres the window, and only the first healthy call writes
    /// startup-status.txt. With --update-probe followed by an N-format GUID, it writes the marker
    /// FinishStagedUpdate waits for; otherwise, including when no value follows the flag, it hands
    /// build cleanup to VersionCleanup on a pool thread.
    /// </summary>
    void ShowLauncher(bool healthy)
    {
        if (splash.Visible)
        {
            startupDeadline.Stop();
            var screenArea = Screen.FromHandle(Handle).WorkingArea;
            launcherShown = true; ClientSize = WindowSizeFor(screenArea); CenterToScreen();
            view.Visible = true; splash.Visible = false;
        }
        var directory = AppDomain.CurrentDomain.BaseDirectory;
        if (!healthy || startupRecorded) return;
        startupRecorded = true;
        try { File.WriteAllText(Path.Combine(directory, "startup-status.txt"), "loaded"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        var arguments = Environment.GetCommandLineArgs();
        var probeIndex = Array.IndexOf(arguments, "--update-probe");
        Guid nonce;
        if (probeIndex >= 0 && arguments.Length > probeIndex + 1)
        {
            // Formatting the parsed GUID again gives the lowercase 32-digit form the parent built
            // with ToString("N"), so both sides name the same file; a value that does not parse
            // writes nothing.
            if (Guid.TryParseExact(arguments[probeIndex + 1], "N", out nonce))
                File.WriteAllText(Path.Combine(directory, "update-ready-" + nonce.ToString("N") + ".txt"), "ready");
        }
        else Task.Run(delegate
        {
            VersionCleanup.MoveLegacyBuilds(Installation);
            VersionCleanup.AfterSuccessfulStartup(Installation, directory);
        });
    }

    /// <summary>
    /// Returns true only when a newer build has been downloaded, verified and staged, leaving
    /// stagedUpdate and stagedInstaller set for Main. Otherwise it returns false and leaves
    /// updateAvailable and updateFailure for the page URL or the in-window retry, with phase
    /// recording the step reached so a caught error maps to a failure word. inWindow is true for
    /// retries the page requests: it skips the probe, skip-update and rejected-build exits and
    /// reports progress by web message instead of on the splash.
    /// </summary>
    async Task<bool> TryUpdateLauncher(bool inWindow = false)
    {
        string directory = AppDomain.CurrentDomain.BaseDirectory, phase = "manifest", temporary = null;
        // A local-build.txt file, or the missing build-id.txt checked below, turns updating off
        // entirely.
        if (File.Exists(Path.Combine(directory, "local-build.txt"))) return false;
        if (!inWindow && Environment.GetCommandLineArgs().Contains("--update-probe")) return false;
        // A launcher restarted after a rollback reports an available update that failed with
        // rollback, without contacting the service.
        if (!inWindow && Environment.GetCommandLineArgs().Contains("--skip-update"))
        {
            updateAvailable = true;
            updateFailure = "rollback";
            return false;
        }
        var buildFile = Path.Combine(directory, "build-id.txt");
        if (!File.Exists(buildFile)) return false;
        try
        {
            // Redirects are refused, so the manifest and installer come only from the configured
            // service address.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            {
                LauncherRelease release;
                // runtime/service-url.txt must hold an absolute https address with no user info,
                // query or fragment; otherwise the check fails as a manifest-phase error.
                if (!TryGetServiceAddress(out var serviceAddress)) throw new InvalidDataException("service-url");
                var serviceUri = serviceAddress.AbsoluteUri.TrimEnd('/') + "/";
                client.Timeout = TimeSpan.FromSeconds(30);
                // The 12-second token covers the header wait and the body read; registering
                // response.Dispose also tears down the response when the token fires.
                using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    using (var response = await client.GetAsync(serviceUri + "launcher-release-v2.txt", HttpCompletionOption.ResponseHeadersRead, cancellation.Token))
                    using (cancellation.Token.Register(response.Dispose))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            // One byte more than the 4096-byte limit is read so an oversized
                            // manifest can be detected: filling all 4097 bytes, or any byte above
                            // 127, rejects it as manifest-size before ASCII decoding.
                            var bytes = new byte[4097];
                            var offset = 0;
                            while (offset < bytes.Length)
                            {
                                var read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, cancellation.Token);
                                if (read == 0) break;
                                offset += read;
                            }
                            if (offset == bytes.Length || bytes.Take(offset).Any(value => value > 127)) throw new InvalidDataException("manifest-size");
                            // ReleaseTrust.VerifyManifest turns the text into the LauncherRelease
                            // used from here on, with null as its second argument.
                            release = ReleaseTrust.VerifyManifest(Encoding.ASCII.GetString(bytes, 0, offset), null);
                        }
                    }
                }
                var currentBuild = File.ReadAllText(buildFile).Trim();
                Version currentVersion;
                // The installed build id must match ReleaseTrust.BuildFormat and version.txt must
                // parse as a Version; otherwise the check fails as installed-version.
                if (!ReleaseTrust.BuildFormat.IsMatch(currentBuild) || !Version.TryParse(File.ReadAllText(Path.Combine(directory, "version.txt")).Trim(), out currentVersion))
                    throw new InvalidDataException("installed-version");
                // With no newer release, updateAvailable is cleared and the method ends without an
                // error.
                if (!ReleaseTrust.IsNewer(release, currentVersion, currentBuild))
                {
                    updateAvailable = false;
                    return false;
                }
                updateAvailable = true;
                var rejected = Path.Combine(Installation, "launcher-update-rejected.txt");
                // A build that an earlier probe rejected is not retried automatically; only a
                // retry the page requests gets past this.
                if (!inWindow && File.Exists(rejected) && File.ReadAllText(rejected).Trim() == release.Build)
                {
                    updateFailure = "rollback";
                    return false;
                }
                var size = release.Size;
                var drive = new DriveInfo(Path.GetPathRoot(Installation));
                var reserve = 256L * 1024 * 1024;
                // The installation drive needs the installer size plus a 256 MiB reserve free; a
                // 100,000,000-byte installer needs 368,435,456 free bytes.
                if (drive.AvailableFreeSpace < size + reserve) throw new InvalidDataException("disk-space");
                // The installer gets a random name in the installation root and is opened with
                // CreateNew, so no existing file is overwritten. The finally deletes it unless
                // ownership has passed to stagedInstaller.
                temporary = Path.Combine(Installation, ".BraderexStudioUpdate-" + Guid.NewGuid().ToString("N") + ".exe");
                phase = "download";
                ShowUpdateProgress(inWindow, phase, 0);
                try
                {
                    // ?v= carries the build id; no token is passed for the header wait, so the
                    // client's 30-second timeout bounds it.
                    using (var response = await client.GetAsync(serviceUri + "download/Braderex-Studio-Setup.exe?v=" + release.Build, HttpCompletionOption.ResponseHeadersRead))
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        response.EnsureSuccessStatusCode();
                        // A declared length must equal the manifest size; when the header is
                        // missing, the running total below enforces the size instead.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != size) throw new InvalidDataException("content-length");
                        var buffer = new byte[81920];
                        long total = 0;
                        // The body read is cancelled after 12 minutes in total, and cancellation
                        // again disposes the response.
                        using (var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(12)))
                        using (cancellation.Token.Register(response.Dispose))
                        {
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation.Token)) != 0)
                            {
                                total += read;
                                // Fails as soon as the body passes the manifest size, before the
                                // extra bytes are written.
                                if (total > size) throw new InvalidDataException("size");
                                await target.WriteAsync(buffer, 0, read, cancellation.Token);
                                // Progress is recomputed for each chunk but reported only when the
                                // whole percent changes; for example, 12,500,000 of 50,000,000
                                // bytes is 25.
                                var percent = (int)(total * 100 / size);
                                if (percent != updateProgress.Value) ShowUpdateProgress(inWindow, phase, percent);
                            }
                        }
                        // A body shorter than the manifest size throws EndOfStreamException, an
                        // IOException, which the catch maps to interrupted because phase is still
                        // download.
                        if (total != size) throw new EndOfStreamException();
                    }
                    phase = "verify";
                    ShowUpdateProgress(inWindow, phase, 100);
                    using (var stream = File.OpenRead(temporary))
                    {
                        // The file is read back from disk in full and its hash is compared to the
                        // manifest hash as an exact string.
                        if (ReleaseTrust.Hash(stream) != release.Hash) throw new InvalidDataException("sha256");
                    }
                    // The publisher check runs on a pool thread and counts as failed when it
                    // returns false or takes longer than 30 seconds.
                    if (ReleaseTrust.RequiresAuthenticode)
                    {
                        var downloaded = temporary;
                        var publisher = Task.Run(() => ReleaseTrust.IsTrustedInstaller(downloaded));
                        if (await Task.WhenAny(publisher, Task.Delay(30000)) != publisher || !await publisher)
                            throw new InvalidDataException("publisher");
                    }
                    phase = "install";
                    ShowUpdateProgress(inWindow, phase, 100);
                    // Staging runs the installer off the UI thread; afterwards the staged
                    // executable must exist under BrandPaths.Target for this build.
                    await Task.Run(delegate { RunSetup(temporary, "--stage-update", release); });
                    var staged = Path.Combine(BrandPaths.Target(Installation), release.Build, BrandPaths.Executable);
                    if (!File.Exists(staged)) throw new FileNotFoundException();
                    stagedUpdate = release;
                    stagedInstaller = temporary;
                    // Clearing temporary hands the file to Main, so the finally deletes nothing
                    // and the installer lasts until FinishStagedUpdate removes it.
                    temporary = null;
                    return true;
                }
                finally { updateProgress.Visible = false; DeleteTemporary(temporary); }
            }
        }
        catch (Exception error) when (error is HttpRequestException || error is OperationCanceledException || error is ObjectDisposedException || error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is Win32Exception)
        {
            RecordUpdate(phase, error is InvalidDataException ? error.Message : error.GetType().Name);
            // Maps errors to failure words for the page. disk-space becomes space and
            // installer-timeout becomes timeout; otherwise the phase decides: verify gives
            // invalid, download gives interrupted, and manifest or install give failed. A hash
            // mismatch therefore reports invalid, and a dropped connection during download reports
            // interrupted.
            updateFailure = error.Message == "disk-space" ? "space" : error.Message == "installer-timeout" ? "timeout" : phase == "verify" ? "invalid" : phase == "download" ? "interrupted" : "failed";
            return false;
        }
    }

    /// <summary>
    /// Overwrites launcher-update.log with a single line holding a UTC timestamp, the phase and the
    /// result, so only the latest outcome is kept; write errors are ignored.
    /// </summary>
    static void RecordUpdate(string phase, string result)
    {
        try
        {
            File.WriteAllText(Path.Combine(Installation, "launcher-update.log"), DateTime.UtcNow.ToString("o") + " " + phase + " " + result);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// During startup, progress goes to the splash bar and status text. For in-window retries it is
    /// posted as launcher-update:&lt;phase&gt;:&lt;percent&gt;, and it is dropped when the form is
    /// disposed or the WebView is not ready. Value is set in both cases, and the download loop
    /// compares against it.
    /// </summary>
    void ShowUpdateProgress(bool inWindow, string phase, int percent)
    {
        updateProgress.Value = percent;
        if (!inWindow)
        {
            updateProgress.Visible = true;
            startupStatus.Text = phase == "download" ? "Скачиваем обновление Braderex Studio · " + percent + "%" :
                phase == "verify" ? "Проверяем обновление…" : "Устанавливаем обновление…";
            return;
        }
        if (!IsDisposed && view.CoreWebView2 != null)
            view.CoreWebView2.PostWebMessageAsString("launcher-update:" + phase + ":" + percent);
    }

    /// <summary>
    /// Handles retry-update from the page once the full window is shown, one run at a time. It
    /// posts check, clears the previous failure and runs TryUpdateLauncher in window mode. A staged
    /// build closes the form for Main to finish; otherwise the page gets the failure word, failed
    /// when an update exists without a recorded reason, or current.
    /// </summary>
    async void RetryLauncherUpdate()
    {
        if (retryingUpdate || !launcherShown) return;
        retryingUpdate = true;
        try
        {
            ShowUpdateProgress(true, "check", 0);
            updateFailure = null;
            if (await TryUpdateLauncher(true)) Close();
            else ShowUpdateProgress(true, updateFailure ?? (updateAvailable ? "failed" : "current"), 0);
        }
        finally { retryingUpdate = false; }
    }

    /// <summary>
    /// Picks the loopback port: KONTUR_PORT when it is an integer from 1024 to 65535; otherwise,
    /// when build-id.txt exists, a saved port from local-service-port.txt or one derived from the
    /// build id; otherwise 4178.
    /// </summary>
    static string LocalOrigin()
    {
        if (!TryLocalPort(Environment.GetEnvironmentVariable("KONTUR_PORT"), out var port))
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var stamp = Path.Combine(directory, "build-id.txt");
            port = File.Exists(stamp) ? SavedLocalPort(directory) ?? BuildPort(File.ReadAllText(stamp).Trim()) : 4178;
        }
        return "http://127.0.0.1:" + port;
    }

    static bool TryLocalPort(string value, out int port)
    {
        return Int32.TryParse(value, out port) && port >= 1024 && port <= 65535;
    }

    static int? SavedLocalPort(string directory)
    {
        try
        {
            var path = Path.Combine(directory, LocalPortFile);
            if (File.Exists(path) && TryLocalPort(File.ReadAllText(path), out var port)) return port;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Reads the first four characters of the build id as hexadecimal and maps them into
    /// 43000–60999. For example, ffff is 65535, 65535 % 18000 = 11535, and the port is 54535; the
    /// id must start with four hex digits.
    /// </summary>
    static int BuildPort(string build)
    {
        return 43000 + Convert.ToInt32(build.Substring(0, 4), 16) % 18000;
    }

    /// <summary>
    /// Makes sure a service for this runtime answers at Origin. Nothing happens when there is no
    /// node.exe, and a service that already answers with this runtime's identity is reused.
    /// Otherwise any earlier adopted process is released and server.cjs is started with the
    /// expected port and identity. Startup waits up to 10 seconds for the process to announce its
    /// real port on standard output, checks it, and only then replaces Origin and adopts the
    /// process; every other path releases the process in the finally and throws IOException with
    /// the log path.
    /// </summary>
    async Task EnsureLocalService()
    {
        var directory = AppDomain.CurrentDomain.BaseDirectory;
        var runtime = RuntimeDirectory(directory);
        var node = Path.Combine(runtime, "node.exe");
        if (!File.Exists(node)) return;
        string runtimeId;
        // The identity is the lowercase hex SHA-256 of the upper-cased runtime path, so it is the
        // same for every start from this folder and differs between folders; the service receives
        // it and must echo it in a response header.
        using (var hash = SHA256.Create()) runtimeId = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(runtime.ToUpperInvariant()))).Replace("-", "").ToLowerInvariant();
        using (var handler = new HttpClientHandler { UseProxy = false })
        using (var client = new HttpClient(handler))
        {
        // The one-second timeout keeps the readiness probes short, and UseProxy is off so loopback
        // requests go straight to the service.
        client.Timeout = TimeSpan.FromSeconds(1);
        // A service already answering for this runtime is reused, and nothing new is started.
        if (await LocalServiceReady(client, Origin, runtimeId)) return;
        ReleaseService(managedService);
        managedService = null;
        var fixedPort = new Uri(Origin).Port;
        // Standard input is redirected so ReleaseService can close it later; standard output
        // carries the port announcement, and standard error is appended to server-startup.log.
        var startInfo = new ProcessStartInfo(node, "server.cjs") { WorkingDirectory = runtime, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Tells the service which port is expected; the port it announces may differ.
        startInfo.EnvironmentVariables["KONTUR_PORT"] = fixedPort.ToString();
        startInfo.EnvironmentVariables["EM_STUDIO_MANAGED_SERVICE"] = "1";
        startInfo.EnvironmentVariables["EM_STUDIO_SERVICE_ID"] = runtimeId;
        var process = Process.Start(startInfo);
        try
        {
        var errorLog = Path.Combine(directory, "server-startup.log");
        // Completed by the first valid BRADEREX_LOCAL_PORT= line, or with 0 when the process exits
        // first; RunContinuationsAsynchronously keeps the awaiting code off the thread that raises
        // these events.
        var portReady = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        const string marker = "BRADEREX_LOCAL_PORT=";
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null && e.Data.StartsWith(marker, StringComparison.Ordinal) &&
                TryLocalPort(e.Data.Substring(marker.Length), out var announced)) portReady.TrySetResult(announced);
        };
        process.Exited += delegate { portReady.TrySetResult(0); };
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                try { File.AppendAllText(errorLog, e.Data + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        };
        // EnableRaisingEvents must be on for Exited to fire, and the two Begin calls start the
        // asynchronous line readers behind the handlers.
        process.EnableRaisingEvents = true;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // With no announcement or exit within 10 seconds, startup fails with the log path in the
        // message.
        if (await Task.WhenAny(portReady.Task, Task.Delay(10000)) != portReady.Task)
        {
            if (process.HasExited) process.WaitForExit();
            throw new IOException("Не удалось запустить локальный сервис Braderex Studio. Журнал: " + errorLog);
        }
        var port = await portReady.Task;
        var origin = "http://127.0.0.1:" + port;
        // Port 0 means the process exited. The form may also have been disposed during either
        // await, and the announced origin must pass the identity check.
        if (port == 0 || IsDisposed || !await LocalServiceReady(client, origin, runtimeId) || IsDisposed)
        {
            if (process.HasExited) process.WaitForExit();
            throw new IOException("Не удалось запустить локальный сервис Braderex Studio. Журнал: " + errorLog);
        }
        // Only at this point is the new origin published and the process adopted, so the finally
        // leaves it running.
        Origin = origin;
        managedService = process;
        // A port that differs from the requested one is saved for the next LocalOrigin, unless an
        // environment override is in force.
        if (port != fixedPort && String.IsNullOrEmpty(Environment.GetEnvironmentVariable("KONTUR_PORT")))
        {
            try { File.WriteAllText(Path.Combine(directory, LocalPortFile), port.ToString()); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        }
        finally { if (process != managedService) ReleaseService(process); }
        }
    }

    /// <summary>
    /// Probes origin/launcher and accepts only a success status with an X-Braderex-Local-Service
    /// header value equal to the identity, so a different service or installation on the same port
    /// is refused. Connection errors and the client timeout both give false.
    /// </summary>
    static async Task<bool> LocalServiceReady(HttpClient client, string origin, string identity)
    {
        try
        {
            using (var response = await client.GetAsync(origin + "/launcher"))
                return response.IsSuccessStatusCode && response.Headers.TryGetValues("X-Braderex-Local-Service", out var values) && values.Contains(identity);
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    /// <summary>
    /// Returns the runtime subfolder when it holds node.exe, otherwise the given root.
    /// </summary>
    static string RuntimeDirectory(string root)
    {
        var runtime = Path.Combine(root, "runtime");
        return File.Exists(Path.Combine(runtime, "node.exe")) ? runtime : root;
    }

    /// <summary>
    /// Disposes the tray icon and releases the adopted service when the window closes; Main may
    /// still run FinishStagedUpdate afterwards.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (queueNotification != null) queueNotification.Dispose();
        ReleaseService(managedService);
        managedService = null;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Closes the process's redirected standard input and disposes the handle without killing the
    /// process. Errors closing the input, such as a stream already closed or one that was never
    /// redirected, are ignored.
    /// </summary>
    static void ReleaseService(Process service)
    {
        if (service == null) return;
        try
        {
            try { service.StandardInput.Close(); }
            catch (IOException) { }
            catch (InvalidOperationException) { }
        }
        finally { service.Dispose(); }
    }

    /// <summary>
    /// Collects preferences saved by older builds in the installation by reading the stored values
    /// of each loopback origin those builds may have used. It returns one escaped &amp;preferences=
    /// parameter per accepted result, or an empty string. I/O or access errors while listing
    /// folders end the scan and return whatever was collected.
    /// </summary>
    static async Task<string> ImportOldPreferences(CoreWebView2 core)
    {
        var output = new StringBuilder();
        try
        {
            // Candidate build folders have 16 lowercase hex names and contain one of the three
            // launcher executables; the eight newest by write time each contribute their saved
            // port, or build port when none is saved, plus their build port.
            var ports = new DirectoryInfo(Installation).EnumerateDirectories().Where(folder => Regex.IsMatch(folder.Name, "^[a-f0-9]{16}$") && (File.Exists(Path.Combine(folder.FullName, "Workshop.exe")) || File.Exists(Path.Combine(folder.FullName, "Braderex Studio.exe")) || File.Exists(Path.Combine(folder.FullName, "EM" + " Studio.exe")))).OrderByDescending(folder => folder.LastWriteTimeUtc).Take(8).SelectMany(folder => new[] { SavedLocalPort(folder.FullName) ?? BuildPort(folder.Name), BuildPort(folder.Name) });
            // Distinct keeps first-occurrence order, and the fixed 4178 comes last; two folders
            // without saved ports give three navigations, each waiting up to 900 ms.
            foreach (var port in ports.Concat(new[] { 4178 }).Distinct())
            {
                var imported = await ReadPreferencesFromOrigin(core, "http://127.0.0.1:" + port);
                // Empty results and results longer than 2048 characters are dropped; each accepted
                // one adds its own parameter.
                if (!String.IsNullOrWhiteSpace(imported) && imported.Length <= 2048)
                    output.Append("&preferences=").Append(Uri.EscapeDataString(imported));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return output.ToString();
    }

    /// <summary>
    /// Reads another origin's stored values without any server. The WebView navigates to
    /// origin/workshop-preferences-import, and the filter and handler answer that request with an
    /// inline page. Running under that origin, the page reads four localStorage keys and posts them
    /// back as JSON. The method returns the posted string, or null when nothing arrives within 900
    /// ms, and the finally removes the handlers and filter so repeated calls do not accumulate
    /// them.
    /// </summary>
    static async Task<string> ReadPreferencesFromOrigin(CoreWebView2 core, string origin)
    {
        var url = origin + "/workshop-preferences-import";
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<CoreWebView2WebResourceRequestedEventArgs> respond = delegate(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // Only the exact import URL is answered; other requests pass through.
            if (args.Request.Uri != url) return;
            args.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("<meta charset=utf-8><script>const read=key=>{try{return localStorage.getItem(key)}catch{return null}};let profile;try{profile=JSON.parse(read('hassle-profile'))}catch{};window.chrome.webview.postMessage(JSON.stringify({profile,build:read('hassle-build'),music:read('workshop-music'),palette:read('workshop-palette')}));</script>")), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        };
        // Messages from any other source, such as the launcher page, are ignored.
        EventHandler<CoreWebView2WebMessageReceivedEventArgs> receive = delegate(object sender, CoreWebView2WebMessageReceivedEventArgs args) { if (args.Source == url) done.TrySetResult(args.TryGetWebMessageAsString()); };
        core.AddWebResourceRequestedFilter(url, CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += respond;
        core.WebMessageReceived += receive;
        try
        {
            core.Navigate(url);
            return await Task.WhenAny(done.Task, Task.Delay(900)) == done.Task ? await done.Task : null;
        }
        finally
        {
            core.WebMessageReceived -= receive;
            core.WebResourceRequested -= respond;
            core.RemoveWebResourceRequestedFilter(url, CoreWebView2WebResourceContext.Document);
        }
    }

    /// <summary>
    /// Returns the saved preferences text only when the file exists and is at most 4096 bytes; a
    /// missing or larger file, or any I/O or access error, gives null.
    /// </summary>
    static string ReadPreferences()
    {
        try
        {
            var file = new FileInfo(PreferencesPath);
            if (file.Exists && file.Length <= 4096) return File.ReadAllText(PreferencesPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Ignores empty values and values over 2048 characters. The text is written to a .tmp file
    /// first, which then replaces the real file or is moved into its place, so a failed write
    /// leaves the previous preferences intact; errors are ignored.
    /// </summary>
    static void SavePreferences(string value)
    {
        if (String.IsNullOrEmpty(value) || value.Length > 2048) return;
        var temporary = PreferencesPath + ".tmp";
        try
        {
            File.WriteAllText(temporary, value);
            if (File.Exists(PreferencesPath)) File.Replace(temporary, PreferencesPath, null);
            else File.Move(temporary, PreferencesPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static bool IsLocal(string value, out Uri address)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out address) && address.GetLeftPart(UriPartial.Authority) == Origin;
    }

    /// <summary>
    /// Lets the WebView navigate only to /launcher or /launcher-v2 on the current origin, with any
    /// query. Every other navigation is cancelled: other paths on the local origin are opened in
    /// the default browser, and foreign addresses are dropped.
    /// </summary>
    static void Navigate(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        Uri address;
        var allowed = IsLocal(e.Uri, out address) && (address.AbsolutePath == "/launcher" || address.AbsolutePath == "/launcher-v2");
        if (allowed) return;
        e.Cancel = true;
        if (IsLocal(e.Uri, out address) && address.AbsolutePath.StartsWith("/", StringComparison.Ordinal)) OpenSite(address);
    }

    /// <summary>
    /// The page can never open WebView windows, because every request is marked handled. Only local
    /// addresses are opened through OpenSite, together with https addresses on a fixed set of host
    /// names, on the configured service authority without user info, or on three further hosts on
    /// the default port without user info.
    /// </summary>
    static void OpenWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        Uri address;
        var allowed = IsLocal(e.Uri, out address) || Uri.TryCreate(e.Uri, UriKind.Absolute, out address) && address.Scheme == Uri.UriSchemeHttps &&
            (address.Host == "t.me" || address.Host == "www.youtube.com" ||
            TryGetServiceAddress(out var service) && String.IsNullOrEmpty(address.UserInfo) && address.GetLeftPart(UriPartial.Authority) == service.GetLeftPart(UriPartial.Authority) ||
            address.Host == "incompetech.com" || address.Host == "creativecommons.org" ||
            address.IsDefaultPort && String.IsNullOrEmpty(address.UserInfo) && (address.Host == "soundcloud.com" || address.Host == "www.soundcloud.com" || address.Host == "on.soundcloud.com"));
        if (allowed) OpenSite(address);
    }

    /// <summary>
    /// Reads runtime/service-url.txt under the build directory itself, not through
    /// RuntimeDirectory; a missing file counts as an IOException and gives false.
    /// </summary>
    static bool TryGetServiceAddress(out Uri address)
    {
        address = null;
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "service-url.txt");
            return Uri.TryCreate(File.ReadAllText(path).Trim(), UriKind.Absolute, out address) && address.Scheme == Uri.UriSchemeHttps && String.IsNullOrEmpty(address.UserInfo) && String.IsNullOrEmpty(address.Query) && String.IsNullOrEmpty(address.Fragment);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Hands the absolute URI to the shell, which opens it with the user's default handler.
    /// </summary>
    static void OpenSite(Uri address)
    {
        Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
    }

    static bool ValidPalette(string value)
    {
        switch (value)
        {
            case "signal": case "mint": case "emerald": case "turquoise": case "sky": case "blue": case "violet": case "fuchsia": case "rose": case "coral": case "amber": case "silver": case "vice": return true;
            default: return false;
        }
    }

    /// <summary>
    /// Returns the trimmed name from the shared palette file when ValidPalette accepts it,
    /// otherwise an empty string. The constructor treats that as no saved palette, and the page URL
    /// passes it as an empty theme.
    /// </summary>
    static string ReadPalette()
    {
        try
        {
            if (File.Exists(PaletteFile))
            {
                var value = File.ReadAllText(PaletteFile).Trim();
                if (ValidPalette(value)) return value;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return "";
    }

    /// <summary>
    /// Handles string messages from the two launcher pages only; messages from other origins or
    /// paths, including the import page, are ignored. Prefixed commands carry data after a colon
    /// and return early, and the rest are exact words matched in the switch.
    /// </summary>
    void WindowCommand(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Uri source;
        if (!IsLocal(e.Source, out source) || source.AbsolutePath != "/launcher" && source.AbsolutePath != "/launcher-v2") return;
        var command = e.TryGetWebMessageAsString();
        if (command.StartsWith("queue-notice:", StringComparison.Ordinal))
        {
            // Exactly three parts are required, so queue-notice:12:40 is accepted while extra
            // colons are rejected; the server must be 1–999 and the position 1–100000.
            var parts = command.Split(':');
            int server, position;
            if (parts.Length == 3 && Int32.TryParse(parts[1], out server) && server >= 1 && server <= 999 &&
                Int32.TryParse(parts[2], out position) && position >= 1 && position <= 100000)
            {
                // The tray icon is created on first use and reused afterwards; OnFormClosed
                // disposes it.
                if (queueNotification == null) queueNotification = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = Text, Visible = true };
                queueNotification.ShowBalloonTip(10000, "Скоро вход", "Сервер " + server + ". Ваше место — " + position + ".", ToolTipIcon.Info);
            }
            return;
        }
        // The text after the 12-character prefix is stored as is, within SavePreferences' limits.
        if (command.StartsWith("preferences:", StringComparison.Ordinal)) { SavePreferences(command.Substring(12)); return; }
        if (command.StartsWith("palette:", StringComparison.Ordinal))
        {
            var value = command.Substring(8);
            // Only accepted palette names are written, and the directory is created first because
            // the local data folder may not exist yet.
            if (ValidPalette(value)) try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PaletteFile));
                File.WriteAllText(PaletteFile, value);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return;
        }
        switch (command)
        {
            case "retry-update": RetryLauncherUpdate(); break;
            case "ready": ShowLauncher(true); break;
            case "ready-error": ShowLauncher(false); break;
            case "minimize": WindowState = FormWindowState.Minimized; break;
            case "maximize":
                // MaximizedBounds is set to the working area of the current screen before each
                // toggle, so the maximized window fills that area.
                MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            case "close": Close(); break;
            case "folder":
                // BeginInvoke defers the modal dialog until this message handler has returned; the
                // chosen path is posted back as folder:<path>.
                BeginInvoke(new Action(delegate
                {
                    using (var dialog = new FolderBrowserDialog { Description = "Выберите папку с HassleOnline.exe", ShowNewFolderButton = false })
                        if (dialog.ShowDialog(this) == DialogResult.OK) view.CoreWebView2.PostWebMessageAsString("folder:" + dialog.SelectedPath);
                }));
                break;
            case "drag":
                // Only in Normal state, mouse capture is released and the message shown is sent to
                // this window's own handle.
                if (WindowState == FormWindowState.Normal) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
                break;
        }
    }

    /// <summary>
    /// Sequential layout of four ints in the order WndProc reads from the rectangle in LParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct NativeRect { public int Left, Top, Right, Bottom; }
}
