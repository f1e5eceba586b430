/*
 * Runs a per-user setup window that installs two embedded executables into a chosen folder and
 * registers them for removal through Windows. The install button hands the folder and shortcut
 * choice to Install on a worker thread. Install first runs Runtime, which installs the browser
 * runtime only when the registry check in WebView fails. Extract writes each embedded resource to
 * a temporary file, checks its SHA-256 and renames it into place. Any failure undoes the registry
 * key and files created so far. Remove and the self-test entry point reuse the same constants, and
 * the test flag skips every registry, runtime and prompt step.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
class Setup : Form {
  const string Reg = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolbelioWorldLauncher", App = "Solbelio-World.exe", Un = "Uninstall-Solbelio.exe";
  /// <summary>
  /// Returns the digest as uppercase hex with no dashes, so it can be compared with `!=` against
  /// the uppercase constants.
  /// </summary>
  static string Digest(string path) {
    using var hash = SHA256.Create();
    using var file = File.OpenRead(path);
    return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
  }
  static bool WebView() {
    foreach (RegistryHive root in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
      foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
        using var hive = RegistryKey.OpenBaseKey(root, view);
        using var key = hive.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
        if (key != null && Version.TryParse(key.GetValue("pv") as string, out var v) && v.Major > 0) return true;
      }
    return false;
  }
  static readonly string Here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
  /// <summary>
  /// CreateNew makes this throw if the path already exists. On a checksum mismatch the written file
  /// is left for the caller's cleanup to delete.
  /// </summary>
  static void Extract(string id, string path, string digest) {
    using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(id))
    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      input.CopyTo(output);
    if (Digest(path) != digest) throw new IOException("Контрольна сума не збігається.");
  }
  static void Runtime() {
    if (WebView()) return;
    // A random temp name keeps concurrent runs from colliding with CreateNew in Extract.
    string path = Path.Combine(Path.GetTempPath(), "hw-webview-" + Guid.NewGuid().ToString("N") + ".exe");
    try {
      Extract("edge", path, "D787E854FEBAF38A298D884DE45E241BFCB79FE952067764D39C70839CCDE22A");
      using var process = Process.Start(new ProcessStartInfo(path, "/silent /install") { UseShellExecute = false });
      process.WaitForExit();
      // The exit code is ignored. Success is judged only by the registry check passing afterwards,
      // and the finally deletes the installer either way.
      if (!WebView()) throw new IOException("Не вдалося встановити Microsoft WebView2. Перевірте підключення.");
    } finally { File.Delete(path); }
  }
  static string DesktopLink() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Solbelio World.lnk");
  static void Shortcut(string exe, bool create) {
    string link = DesktopLink();
    // Creating when the link already exists, or removing when it is absent, does nothing.
    if (File.Exists(link) == create) return;
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
    dynamic item = shell.CreateShortcut(link);
    if (create) { item.TargetPath = exe; item.WorkingDirectory = Path.GetDirectoryName(exe); item.IconLocation = exe + ",0"; item.Save(); return; }
    // Loading the existing link lets removal delete it only if it still targets this exe, compared
    // case-insensitively. A link pointing elsewhere is kept.
    if (string.Equals((string)item.TargetPath, exe, StringComparison.OrdinalIgnoreCase)) File.Delete(link);
  }
  static void Install(string dir, bool shortcut, bool test) {
    dir = Path.GetFullPath(dir).TrimEnd('\\');
    string app = Path.Combine(dir, App), un = Path.Combine(dir, Un);
    if (!test) using (var old = Registry.CurrentUser.OpenSubKey(Reg)) if (old?.GetValue("InstallLocation") != null)
      throw new IOException("Лаунчер уже встановлено. Оновіть його через налаштування або спочатку видаліть через Windows.");
    // Refuses a folder that already holds either file, or a system\L2.exe, so cleanup can never
    // delete files this run did not create.
    if (File.Exists(app) || File.Exists(un) || File.Exists(Path.Combine(dir, "system", "L2.exe"))) throw new IOException("Виберіть окрему папку для лаунчера.");
    if (!test) Runtime();
    Directory.CreateDirectory(dir);
    // The temp file sits in the target folder, so File.Move is a rename within one directory.
    // After each move the name is free again for the next CreateNew.
    string temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp"), registry = null;
    bool hasApp = false, hasUn = false;
    try {
      Extract("app", temp, "FDCFB583E70D596F187F708AD9C7DEBCBFBB0390D27AFDF325AEB62AF5CF7DE8"); File.Move(temp, app); hasApp = true;
      Extract("un", temp, "FBA23BC7E04A7C2023515732AE04D66902CA5E13D3A623BCED698AFA451392A3"); File.Move(temp, un); hasUn = true;
      if (!test) {
        using (var key = Registry.CurrentUser.CreateSubKey(Reg)) {
          // This is set before any value is written, so a failure partway through the writes still
          // deletes the partly filled key.
          registry = Reg;
          key.SetValue("InstallLocation", dir);
          key.SetValue("DisplayName", "Solbelio World Launcher");
          key.SetValue("DisplayVersion", "1.0.3");
          key.SetValue("Publisher", "Solbelio World");
          key.SetValue("DisplayIcon", app);
          key.SetValue("UninstallString", "\"" + un + "\"");
        }
        if (shortcut) Shortcut(app, true);
      }
    } catch {
      if (registry != null) Registry.CurrentUser.DeleteSubKey(Reg, false);
      if (hasApp) File.Delete(app);
      if (hasUn) File.Delete(un);
      throw;
    } finally { File.Delete(temp); }
  }
  /// <summary>
  /// The directory is compared with InstallLocation as given, without normalisation, so a trailing
  /// backslash or relative form is rejected as unknown.
  /// </summary>
  static void Remove(string dir, bool test) {
    string app = Path.Combine(dir, App), un = Path.Combine(dir, Un);
    if (!test) {
      using (var key = Registry.CurrentUser.OpenSubKey(Reg))
        if (key == null || !string.Equals(key.GetValue("InstallLocation") as string, dir, StringComparison.OrdinalIgnoreCase)) throw new IOException("Невідома папка.");
      if (MessageBox.Show("Видалити лаунчер? Файли гри та налаштування будуть збережені.", "Solbelio World", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      if (File.Exists(app) && FileVersionInfo.GetVersionInfo(app).ProductName != "Solbelio World") throw new IOException("Невідомий файл.");
    }
    File.Delete(app);
    if (!test) {
      Shortcut(app, false);
      using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
        if (run != null && run.GetValue("Solbelio World Launcher") as string == "\"" + app + "\" --tray") run.DeleteValue("Solbelio World Launcher", false);
      Registry.CurrentUser.DeleteSubKey(Reg, false);
      // Moving the uninstaller to a random temp name, rather than deleting it, still takes it out
      // of the folder before the folder delete.
      File.Move(un, Path.Combine(Path.GetTempPath(), "hw-un-" + Guid.NewGuid().ToString("N") + ".tmp"));
    } else File.Delete(un);
    // A non-recursive delete succeeds only on an empty folder. Leftover game files make it throw,
    // and swallowing that keeps them.
    try { Directory.Delete(dir, false); } catch (IOException) { }
  }
  /// <summary>
  /// Installs and removes in a fresh temp folder holding a marker file. Exit codes: 4 means the
  /// uninstaller was not extracted, 5 means the marker changed, and 6 means the runtime is absent.
  /// A deleted marker throws instead, and Main turns that into 1.
  /// </summary>
  static int Test() {
    string dir = Path.Combine(Path.GetTempPath(), "HW-QA-" + Guid.NewGuid().ToString("N")), keep = Path.Combine(dir, "game.test");
    Directory.CreateDirectory(dir); File.WriteAllText(keep, "keep");
    Install(dir, false, true);
    if (!File.Exists(Path.Combine(dir, Un))) return 4;
    Remove(dir, true);
    if (File.ReadAllText(keep) != "keep") return 5;
    File.Delete(keep); Directory.Delete(dir, false);
    return WebView() ? 0 : 6;
  }
  [STAThread]
  static int Main(string[] args) {
    Application.EnableVisualStyles();
    try {
      // Only a single --self-test argument runs the test. Any other arguments still open the
      // window.
      if (args.Length == 1 && args[0] == "--self-test") return Test();
      Application.Run(new Setup());
      return 0;
    } catch (Exception error) {
      // Errors show a dialog only when there are no arguments, and go to stderr otherwise.
      if (args.Length == 0) MessageBox.Show(error.Message, "Solbelio World");
      else Console.Error.WriteLine(error.Message);
      return 1;
    }
  }
  Setup() {
    Text = "Solbelio World  ·  1.0.3"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Font = new Font("Segoe UI", 10);
    AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Size(570, 310); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
    BackColor = Color.FromArgb(24, 21, 22); ForeColor = Color.AntiqueWhite;
    Controls.Add(new Label { Bounds = new Rectangle(30, 26, 510, 48), Text = "Solbelio World", Font = new Font("Georgia", 23), ForeColor = Color.BurlyWood });
    Controls.Add(new Label { Bounds = new Rectangle(32, 87, 505, 28), Text = "Папка лаунчера  ·  для поточного користувача" });
    var dest = new TextBox { Bounds = new Rectangle(34, 121, 395, 28), Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Solbelio World") };
    var browse = new Button { Bounds = new Rectangle(438, 118, 98, 31), Text = "Огляд…", FlatStyle = FlatStyle.Flat };
    var link = new CheckBox { Bounds = new Rectangle(34, 162, 480, 30), Text = "Створити ярлик на робочому столі", Checked = true };
    var note = new Label { Bounds = new Rectangle(34, 199, 505, 28), Text = WebView() ? "Папку гри можна вибрати після запуску." : "Потрібен інтернет для встановлення Microsoft WebView2." };
    var go = new Button { Bounds = new Rectangle(34, 239, 502, 43), Text = "Встановити лаунчер", FlatStyle = FlatStyle.Flat, BackColor = Color.BurlyWood, ForeColor = Color.Black };
    Controls.AddRange(new Control[] { dest, browse, link, note, go });
    browse.Click += delegate {
      using (var picker = new FolderBrowserDialog()) if (picker.ShowDialog() == DialogResult.OK) dest.Text = picker.SelectedPath;
    };
    bool busy = false;
    FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    go.Click += async delegate {
      // The values are read on the UI thread before Task.Run, because the worker must not touch
      // the controls.
      string folder = dest.Text; bool add = link.Checked;
      busy = true; Enabled = false; go.Text = "Встановлення…";
      // busy is cleared before Close, because otherwise the FormClosing handler would cancel the
      // close.
      try { await Task.Run(delegate { Install(folder, add, false); }); busy = false; MessageBox.Show("Лаунчер встановлено.", "Solbelio World"); Close(); }
      catch (Exception error) { busy = false; Enabled = true; go.Text = "Встановити лаунчер"; MessageBox.Show(error.Message, "Solbelio World"); }
    };
  }
}
