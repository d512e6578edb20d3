/*
 * Runs as a Windows Forms wizard when started without a recognised command line. Otherwise it runs
 * as a silent command-line tool that returns 0 on success and 1 on any exception. Every install
 * goes through Install, which unpacks the embedded zip payload into a random staging folder under
 * the target and checks each file against the SHA-256 list in installed-files.txt through
 * VerifyInstalled. It then moves the staged files into a folder named after the payload's
 * 16-hex-digit build id. Afterwards UpdateShortcuts rewrites only shortcuts it recognises as its
 * own, and InstallUninstaller copies and optionally registers the uninstaller. Command-line
 * updates hold a mutex named from the target, and the wizard runs Install on a pool thread while
 * it reports progress to the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// All state lives in locals and closures inside Main. The static helpers only share the two
/// shortcut-name fields below.
/// </summary>
internal static class Setup {
    private const string ShortcutName = "Braderex Studio.lnk";
    /// <summary>
    /// Shortcut names from earlier branding still count as this installation's own. UpdateShortcuts
    /// reuses the first managed one when the current name is taken by an unrelated shortcut, and
    /// deletes the rest.
    /// </summary>
    private static readonly string[] LegacyShortcutNames = {"EM Studio.lnk", "Hassle Workshop.lnk"};

    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Unpacks the payload into a unique temp folder and verifies it against its own
        // build-id.txt. The exit code reports the result, and the finally block removes the folder
        // on both success and failure.
        if (args.Length == 1 && args[0] == "--verify") {
            string directory = Path.Combine(Path.GetTempPath(), "em-studio-verify-" + Guid.NewGuid().ToString("N"));
            try {
                Extract(directory);
                VerifyInstalled(directory, File.ReadAllText(Path.Combine(directory, "build-id.txt")).Trim());
                return 0;
            } catch {
                return 1;
            } finally {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }
        // Stage and commit take source, build and version (four arguments), while plain updates
        // take source and build (three). Any other argument shape falls through to the interactive
        // wizard.
        bool stage = args.Length == 4 && (args[0] == "--stage-update" || args[0] == "--commit-update");
        bool update = args.Length == 3 && (args[0] == "--update" || args[0] == "--update-em");
        if (stage || update) {
            try {
                // The build id later becomes a folder name, so it is checked first. A malformed
                // version in args[3] makes Version.Parse throw, which the outer catch turns into
                // exit code 1.
                if (!ValidBuild(args[2])) return 1;
                Version expectedVersion = stage ? Version.Parse(args[3]) : null;
                string source = Path.GetFullPath(args[1]);
                string target = BrandPaths.Target(source);
                // Computed before anything is installed. It is true only for --update-em when the
                // source holds a build-named subfolder that has the old-named executable and not
                // the current one.
                bool legacyEmSource = args[0] == "--update-em" && Directory.Exists(source) &&
                    Array.Exists(Directory.GetDirectories(source), folder =>
                        ValidBuild(Path.GetFileName(folder)) && File.Exists(Path.Combine(folder, BrandPaths.PreviousExecutable)) &&
                        !File.Exists(Path.Combine(folder, BrandPaths.Executable)));
                using (Mutex mutex = new Mutex(false, InstallationLock.Name(target, "Setup"))) {
                    try {
                        // A timeout after two minutes exits with 1. AbandonedMutexException means
                        // the previous holder exited without releasing, but ownership still passes
                        // to this thread, so work continues.
                        if (!mutex.WaitOne(TimeSpan.FromMinutes(2))) return 1;
                    } catch (AbandonedMutexException) {}
                    try {
                        // Each folder comes back as an empty string unless a managed shortcut for
                        // the source already sits there, so updates only refresh shortcuts the
                        // user kept. When both are empty, UpdateShortcuts does nothing and
                        // InstallUninstaller registers only if a registration already exists.
                        string programs = ExistingShortcutFolder(source, Environment.SpecialFolder.Programs);
                        string desktop = ExistingShortcutFolder(source, Environment.SpecialFolder.DesktopDirectory);
                        // Commit expects the build folder that an earlier --stage-update left in
                        // the target. It is re-verified against the expected version before
                        // shortcuts and the uninstaller are pointed at it and VersionCleanup runs.
                        if (args[0] == "--commit-update") {
                            string committedDirectory = Path.Combine(target, args[2]);
                            VerifyInstalled(committedDirectory, args[2], expectedVersion);
                            UpdateShortcuts(committedDirectory, target, source, programs, desktop);
                            InstallUninstaller(target, Path.Combine(committedDirectory, BrandPaths.Executable), programs, desktop);
                            VersionCleanup.AfterSuccessfulStartup(target, committedDirectory);
                        } else {
                            // The payload's own build id must equal args[2], otherwise Install
                            // throws. With stage set, Install stops once the build folder is in
                            // place.
                            Install(target, programs, desktop, null, args[2], source, expectedVersion, stage);
                        }
                        // Writes the embedded transition executable into source/build, under the
                        // old executable name for legacy sources or as Workshop.exe otherwise. It
                        // is skipped when BrandPaths.IsBridge already accepts the file, and
                        // FileMode.CreateNew makes it throw rather than overwrite any other
                        // existing file.
                        if (args[0] == "--update" || legacyEmSource) {
                            string sourceDirectory = Path.Combine(source, args[2]);
                            Directory.CreateDirectory(sourceDirectory);
                            string bridge = Path.Combine(sourceDirectory, legacyEmSource ? BrandPaths.PreviousExecutable : "Workshop.exe");
                            if (!BrandPaths.IsBridge(bridge)) {
                                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("EMStudioTransition"))
                                using (var destination = new FileStream(bridge, FileMode.CreateNew)) resource.CopyTo(destination);
                            }
                        }
                    } finally {
                        // Released in finally so a failed install still frees the lock. The
                        // surrounding catch then maps the exception to exit code 1.
                        mutex.ReleaseMutex();
                    }
                }
                return 0;
            } catch {
                return 1;
            }
        }

        // One fixed dialog serves every page. The int step, read by showStep and the event
        // handlers, decides which controls are visible and what the buttons do.
        using (Form window = new Form()) {
            Label title = new Label();
            Label description = new Label();
            ProgressBar progress = new ProgressBar();
            TextBox folder = new TextBox();
            Button browse = new Button();
            CheckBox open = new CheckBox();
            Button back = new Button();
            Button next = new Button();
            Button cancel = new Button();
            // 0 is welcome, 1 the launcher folder, 2 the game folder, 3 installing and 4 finished.
            // Each value also indexes the text arrays in showStep.
            int step = 0;
            string executable = null;
            string target = null;
            string launcherFolder = null;

            window.Text = "Мастер установки Braderex Studio";
            window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            window.StartPosition = FormStartPosition.CenterScreen;
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.MaximizeBox = false;
            window.ClientSize = new Size(560, 255);
            title.Text = "Braderex Studio";
            title.Font = new Font(window.Font.FontFamily, 15F, FontStyle.Bold);
            title.SetBounds(26, 25, 508, 36);
            description.SetBounds(28, 70, 502, 54);
            progress.SetBounds(28, 133, 502, 16);
            folder.SetBounds(28, 130, 399, 27);
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Braderex Studio");
            browse.SetBounds(438, 126, 92, 30);
            browse.Text = "Обзор…";
            open.SetBounds(28, 128, 335, 30);
            open.Text = "Открыть Braderex Studio";
            open.Checked = true;
            back.SetBounds(230, 200, 90, 30);
            back.Text = "Назад";
            next.SetBounds(330, 200, 104, 30);
            cancel.SetBounds(444, 200, 86, 30);
            cancel.Text = "Отмена";
            cancel.DialogResult = DialogResult.Cancel;
            window.Controls.AddRange(new Control[] {title, description, progress, folder, browse, open, back, next, cancel});
            window.AcceptButton = next;
            window.CancelButton = cancel;
            // The same text box is reused for the game folder on step 2. This copy lets Back
            // restore the launcher path.
            launcherFolder = folder.Text;
            // Redraws everything from step alone. Step 3 disables Next and Cancel, the folder box
            // and Browse appear on steps 1 and 2, and the open-after-install box appears only on
            // step 4.
            Action showStep = delegate {
                title.Text = new[] {"Добро пожаловать", "Папка установки", "Папка игры", "Установка", "Установка завершена"}[step];
                description.Text = new[] {
                    "Мастер установит лаунчер Braderex Studio и добавит ярлыки на рабочий стол и в меню «Пуск».",
                    "Выберите, где хранить файлы лаунчера.",
                    "Hassle Online не найдена. Укажите папку игры или оставьте поле пустым, чтобы выбрать её позже.",
                    "Копируем файлы и создаём ярлык…",
                    "Лаунчер Braderex Studio готов к запуску."
                }[step];
                next.Text = new[] {"Далее", "Далее", "Установить", "Установка…", "Готово"}[step];
                next.Enabled = step != 3;
                back.Enabled = step == 1 || step == 2;
                cancel.Enabled = step < 3;
                folder.Visible = browse.Visible = step == 1 || step == 2;
                progress.Visible = step == 3;
                open.Visible = step == 4;
            };
            // Blocks closing during step 3 so the window cannot disappear while Install is still
            // moving files.
            window.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (step == 3) e.Cancel = true; };
            // Back is enabled only on steps 1 and 2. Step 2 returns to step 1 with the launcher
            // path restored, and step 1 returns to welcome.
            back.Click += delegate {
                if (step == 2) {
                    step = 1;
                    folder.Text = launcherFolder;
                } else step = 0;
                showStep();
            };
            browse.Click += delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                    dialog.Description = step == 2 ? "Выберите папку с HassleOnline.exe" : "Выберите папку для лаунчера Braderex Studio";
                    // On step 2 the game folder must already exist, so creating new folders is
                    // disabled there.
                    dialog.ShowNewFolderButton = step != 2;
                    if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
                    if (dialog.ShowDialog(window) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            // Any exception thrown below, including validation messages, is shown in a message box
            // and the step stays where it was, so the user can correct the input and click again.
            next.Click += async delegate(object sender, EventArgs e) {
                if (step == 0) {
                    step = 1;
                    showStep();
                    return;
                }
                try {
                    if (step == 4) {
                        // Opens the installed launcher through the shell, then closes the wizard
                        // whether or not the box was ticked.
                        if (open.Checked) Process.Start(new ProcessStartInfo(executable) {UseShellExecute = true});
                        window.Close();
                        return;
                    }
                    string gameFolder;
                    // A relative path is rejected. When a game folder is detected from the derived
                    // target, step 2 is skipped and installation starts at once.
                    if (step == 1) {
                        launcherFolder = folder.Text.Trim();
                        if (!Path.IsPathRooted(launcherFolder)) throw new IOException("Выберите полный путь к папке лаунчера.");
                        target = BrandPaths.Target(launcherFolder);
                        gameFolder = DetectGameFolder(target);
                        if (gameFolder == null) {
                            step = 2;
                            folder.Clear();
                            showStep();
                            return;
                        }
                    } else {
                        // Leaving the field empty is allowed and means no game folder is saved. A
                        // non-empty value must pass IsGameFolder and is then normalised to a full
                        // path.
                        gameFolder = folder.Text.Trim();
                        if (gameFolder.Length != 0 && !IsGameFolder(gameFolder))
                            throw new IOException("Выберите папку, в которой находится HassleOnline.exe.");
                        if (gameFolder.Length != 0) gameFolder = Path.GetFullPath(gameFolder);
                    }
                    // The wizard always passes the real Start menu and desktop folders, unlike
                    // command-line updates, which pass only folders that already hold a managed
                    // shortcut.
                    string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // Remembered so that a failed install returns to step 1 or 2 instead of
                    // leaving Next disabled on step 3.
                    int previousStep = step;
                    step = 3;
                    progress.Value = 0;
                    showStep();
                    // Progress<int> is created on the UI thread, so its callbacks from the worker
                    // thread run back on the UI thread and can touch the progress bar.
                    Progress<int> report = new Progress<int>(value => progress.Value = value);
                    try {
                        // Install and the game-folder save run off the UI thread. The game folder
                        // is written only after Install has succeeded.
                        executable = await Task.Run(delegate {
                            string installed = Install(target, programs, desktop, report);
                            if (!string.IsNullOrEmpty(gameFolder)) SaveGameFolder(target, gameFolder);
                            return installed;
                        });
                    } catch {
                        step = previousStep;
                        showStep();
                        throw;
                    }
                    step = 4;
                    showStep();
                } catch (Exception error) {
                    MessageBox.Show(window, error.Message, window.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            showStep();
            Application.Run(window);
        }
        return 0;
    }

    /// <summary>
    /// A game folder must be a rooted path containing the game executable and the Content\Paks
    /// directory beneath it. Blank or relative input returns false without touching the disk.
    /// </summary>
    private static bool IsGameFolder(string folder) {
        return !string.IsNullOrWhiteSpace(folder) && Path.IsPathRooted(folder) &&
            File.Exists(Path.Combine(folder, "HassleOnline.exe")) &&
            Directory.Exists(Path.Combine(folder, "HassleOnline", "Content", "Paks"));
    }

    /// <summary>
    /// A saved path file wins outright: if it exists but no longer points at a valid folder, the
    /// result is null with no further search. Otherwise the target's parent and then a fixed-drive
    /// root folder on each drive are tried, and the first match is returned.
    /// </summary>
    private static string DetectGameFolder(string target) {
        string saved = Path.Combine(target, ".game-path.txt");
        if (File.Exists(saved)) {
            string value = File.ReadAllText(saved).Trim();
            return IsGameFolder(value) ? value : null;
        }
        var candidates = new List<string> {Path.GetDirectoryName(target)};
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            if (drive.DriveType == DriveType.Fixed)
                candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Hassle Online"));
        }
        return candidates.Find(IsGameFolder);
    }

    private static void SaveGameFolder(string target, string gameFolder) {
        string file = Path.Combine(target, ".game-path.txt");
        // Skips the write when the stored path already matches, ignoring case.
        if (File.Exists(file) && string.Equals(File.ReadAllText(file).Trim(), gameFolder, StringComparison.OrdinalIgnoreCase)) return;
        // Writing to a temp file and then replacing or moving it means readers never see a
        // half-written file. The finally block removes the temp file if either step failed.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, gameFolder);
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Returns the folder path only if the current or a legacy shortcut there is managed for the
    /// given path, otherwise an empty string. The COM shell object is always released.
    /// </summary>
    private static string ExistingShortcutFolder(string target, Environment.SpecialFolder folder) {
        string directory = Environment.GetFolderPath(folder);
        if (string.IsNullOrWhiteSpace(directory)) return "";
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try {
            return IsManagedShortcut(shell, Path.Combine(directory, ShortcutName), target) ||
                Array.Exists(LegacyShortcutNames, name => IsManagedShortcut(shell, Path.Combine(directory, name), target))
                ? directory : "";
        } finally {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static bool IsManagedShortcut(object shell, string file, string target) {
        return UninstallRegistration.IsManagedShortcut(shell, file, target);
    }

    /// <summary>
    /// The staging folder must not exist yet or hold the payload's files, because each file is
    /// created with CreateNew.
    /// </summary>
    private static void Extract(string staging, IProgress<int> progress = null) {
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("WorkshopPayload"))
        using (var archive = new ZipArchive(resource, ZipArchiveMode.Read)) {
            for (int i = 0; i < archive.Entries.Count; i++) {
                ZipArchiveEntry entry = archive.Entries[i];
                string destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                // Each entry must resolve under the staging folder plus a separator, so an entry
                // such as ../x, which resolves outside it, aborts extraction.
                if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Некорректный путь в установщике.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream input = entry.Open())
                using (var output = new FileStream(destination, FileMode.CreateNew)) input.CopyTo(output);
                // Progress stops at 96 so Install can report 100 only once everything is done. For
                // example, with 50 entries the 25th (i = 24) reports 25 * 96 / 50 = 48.
                if (progress != null) progress.Report((i + 1) * 96 / archive.Entries.Count);
            }
        }
    }

    private static bool ValidBuild(string build) {
        // Exactly 16 lowercase hex characters. \A and \z anchor the whole string, so a trailing
        // newline also fails.
        return Regex.IsMatch(build, @"\A[a-f0-9]{16}\z");
    }

    /// <summary>
    /// Also throws FormatException for a bad version.txt and FileNotFoundException or
    /// DirectoryNotFoundException for missing files. Install relies on these types to tell a
    /// damaged build from other errors.
    /// </summary>
    private static void VerifyInstalled(string directory, string build, Version expected = null) {
        if (!ValidBuild(build) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
            File.ReadAllText(Path.Combine(directory, "build-id.txt")).Trim() != build)
            throw new InvalidDataException("Версия обновления не совпадает.");
        Version actual = Version.Parse(File.ReadAllText(Path.Combine(directory, "version.txt")).Trim());
        if (expected != null && actual != expected) throw new InvalidDataException("Версия обновления не совпадает.");
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Braderex Studio.exe", "version.txt", "build-id.txt",
            "runtime/node.exe", "runtime/Braderex-DeviceKey.exe", "runtime/server.cjs", "runtime/public/launcher.html"
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each line is a 64-hex digest, a tab and a relative path. Duplicate paths, rooted paths
        // and paths escaping the directory are rejected.
        foreach (string line in File.ReadLines(Path.Combine(directory, "installed-files.txt"))) {
            string[] parts = line.Split('\t');
            if (parts.Length != 2 || !Regex.IsMatch(parts[0], @"\A[a-f0-9]{64}\z") ||
                !seen.Add(parts[1]) || Path.IsPathRooted(parts[1]))
                throw new InvalidDataException("Повреждён список файлов.");
            string path = Path.GetFullPath(Path.Combine(directory, parts[1]));
            if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Некорректный путь в установщике.");
            using (FileStream input = File.OpenRead(path))
            using (SHA256 sha256 = SHA256.Create()) {
                // BitConverter yields uppercase pairs separated by dashes. Removing the dashes
                // leaves 64 characters, which are compared to the manifest ignoring case.
                string digest = BitConverter.ToString(sha256.ComputeHash(input)).Replace("-", "");
                if (!string.Equals(digest, parts[0], StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Файл установщика повреждён.");
            }
            // Required names are removed by exact string apart from case, so the manifest must
            // list them in the same forward-slash form. Any name left over means the build is
            // incomplete.
            required.Remove(parts[1]);
        }
        if (required.Count != 0) throw new InvalidDataException("Установщик неполный.");
    }

    private static string Install(string target, string programs, string desktop,
        IProgress<int> progress, string expected = null, string source = null, Version expectedVersion = null,
        bool stageOnly = false) {
        // Staging inside the target keeps the later Directory.Move on one volume. The finally
        // block deletes the staging folder whenever it was not moved into place.
        string staging = Path.Combine(target, ".setup-" + Guid.NewGuid().ToString("N"));
        try {
            Extract(staging, progress);
            string build = File.ReadAllText(Path.Combine(staging, "build-id.txt")).Trim();
            if (expected != null && build != expected) throw new InvalidDataException("Версия обновления не совпадает.");
            if (!ValidBuild(build)) throw new InvalidDataException("Некорректная версия установщика.");
            VerifyInstalled(staging, build, expectedVersion);
            string installed = Path.Combine(target, build);
            // A folder already holding this build id must have an identical manifest. If it then
            // fails verification with data or missing-file errors, it is moved aside under a
            // .damaged- name and the fresh staging copy takes its place. If that swap fails, the
            // damaged folder is moved back. Other errors, such as access denied, propagate
            // unchanged.
            if (Directory.Exists(installed)) {
                if ((File.GetAttributes(installed) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Папка версии перенаправлена.");
                string manifest = Path.Combine(installed, "installed-files.txt");
                if (File.Exists(manifest) && File.ReadAllText(manifest) !=
                    File.ReadAllText(Path.Combine(staging, "installed-files.txt")))
                    throw new InvalidDataException("Этот идентификатор уже занят другой сборкой.");
                try { VerifyInstalled(installed, build, expectedVersion); }
                catch (Exception repairError) {
                    if (!(repairError is InvalidDataException || repairError is FileNotFoundException ||
                        repairError is DirectoryNotFoundException || repairError is FormatException))
                        throw;
                    string repairing = Path.Combine(target, ".damaged-" + build + "-" + Guid.NewGuid().ToString("N"));
                    Directory.Move(installed, repairing);
                    try { Directory.Move(staging, installed); }
                    catch { Directory.Move(repairing, installed); throw; }
                }
            } else Directory.Move(staging, installed);
            // Staging only places the build folder. Shortcuts, the uninstaller and the referral
            // file are left for --commit-update or a full install.
            if (!stageOnly) {
                UpdateShortcuts(installed, target, source, programs, desktop);
                InstallUninstaller(target, Path.Combine(installed, BrandPaths.Executable), programs, desktop);
                SaveInstallerReferral(target);
            }
            if (progress != null) progress.Report(100);
            return Path.Combine(installed, BrandPaths.Executable);
        } finally {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static void SaveInstallerReferral(string target) {
        // An empty referral means there is nothing to write. An existing file that is a reparse
        // point is left untouched rather than written through.
        string referral = BrandPaths.ReferralFromInstaller(Application.ExecutablePath);
        if (referral.Length == 0) return;
        string file = Path.Combine(target, BrandPaths.ReferralFile);
        if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return;
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, referral);
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void InstallUninstaller(string target, string launcher, string programs, string desktop) {
        string destination = Path.Combine(target, UninstallRegistration.Executable);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Путь программы удаления перенаправлен.");
        // Registration happens when any shortcut folder is given or a registration already exists.
        // A silent update without managed shortcuts therefore never creates a new entry.
        bool register = !(string.IsNullOrWhiteSpace(programs) && string.IsNullOrWhiteSpace(desktop)) ||
            UninstallRegistration.Exists(target);
        try {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("BraderexUninstall"))
            using (var output = new FileStream(temporary, FileMode.CreateNew)) input.CopyTo(output);
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
            if (register) UninstallRegistration.Register(target, launcher);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Every shortcut file touched is backed up in originals before it changes, with null meaning
    /// it did not exist. Any failure restores those bytes or deletes new files before rethrowing.
    /// </summary>
    private static void UpdateShortcuts(string installed, string target, string source, string programs, string desktop) {
        if (string.IsNullOrWhiteSpace(programs) && string.IsNullOrWhiteSpace(desktop)) return;
        string executable = Path.Combine(installed, BrandPaths.Executable);
        var originals = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try {
            foreach (string directory in new[] {programs, desktop}) {
                if (string.IsNullOrWhiteSpace(directory)) continue;
                Directory.CreateDirectory(directory);
                string file = Path.Combine(directory, ShortcutName);
                var extraSlots = new List<string>();
                // Legacy shortcuts managed for source (or for target when source is null) become
                // extra slots.
                foreach (string legacyName in LegacyShortcutNames) {
                    string legacyFile = Path.Combine(directory, legacyName);
                    if (IsManagedShortcut(shell, legacyFile, source ?? target))
                        extraSlots.Add(legacyFile);
                }
                bool exists = File.Exists(file);
                // If the current name is taken by an unrelated shortcut, the first extra slot is
                // overwritten instead and keeps its old name, or the folder is skipped when there
                // is none. For example, a foreign shortcut under the current name plus one managed
                // legacy shortcut makes the legacy file get the new target.
                if (exists && !IsManagedShortcut(shell, file, target) && !IsManagedShortcut(shell, file, source ?? target)) {
                    if (extraSlots.Count == 0) continue;
                    file = extraSlots[0];
                }
                // When the Start menu and desktop resolve to the same folder, the second pass
                // finds the file already handled and skips it.
                if (originals.ContainsKey(file)) continue;
                originals[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;

                // The shortcut is saved under a random name and then swapped over the real one, so
                // a failed save leaves the existing shortcut intact.
                string replacement = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".lnk");
                dynamic shortcut = shell.CreateShortcut(replacement);
                try {
                    shortcut.TargetPath = executable;
                    shortcut.WorkingDirectory = installed;
                    shortcut.IconLocation = executable + ",0";
                    shortcut.Description = "Braderex Studio";
                    shortcut.Save();
                } finally {
                    Marshal.FinalReleaseComObject(shortcut);
                }
                try {
                    if (originals[file] != null) File.Replace(replacement, file, null);
                    else File.Move(replacement, file);
                } finally {
                    if (File.Exists(replacement)) File.Delete(replacement);
                }
                foreach (string extra in extraSlots) {
                    if (file == extra) continue;
                    // The remaining managed legacy shortcuts are backed up for rollback and then
                    // deleted, so only one managed shortcut per folder remains.
                    originals[extra] = File.ReadAllBytes(extra);
                    File.Delete(extra);
                }
            }
        } catch {
            foreach (var original in originals) {
                if (original.Value == null) File.Delete(original.Key);
                else File.WriteAllBytes(original.Key, original.Value);
            }
            throw;
        } finally {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
