/*
 * One test a job of Setup.exe. Install is called by reflection as the window's button calls it, and
 * --self-test through Setup.exe's own Main in a child process. Mono keeps the per-user registry under
 * $HOME/.mono/registry and reads HOME once at start, so the cases run in order in a child of this
 * program whose HOME is a fresh folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
class Tests {
  /// <summary>
  /// Uninstall entry that Install writes, and the runtime client key that the embedded installer
  /// writes and the self-test looks for.
  /// </summary>
  const string Reg = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolbelioWorldLauncher", Edge = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
  /// <summary>
  /// Setup.exe and the stub files its extracted output is compared against are expected in this
  /// program's own folder.
  /// </summary>
  static readonly string Here = AppDomain.CurrentDomain.BaseDirectory, Exe = Path.Combine(Here, "Setup.exe");
  static int passed, failed;
  /// <summary>
  /// Each call gives a new path that does not exist yet. It serves both as a target folder and as
  /// the child's HOME.
  /// </summary>
  static string Folder() => Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
  static void Check(string name, bool ok) {
    Console.WriteLine((ok ? "ok   " : "FAIL ") + name);
    if (ok) passed++; else failed++;
  }
  // Returns the message of the error that Install throws, or null when it succeeds.
  static string Install(string dir, bool shortcut) {
    // Reflection wraps whatever Install throws in TargetInvocationException, so the inner
    // exception carries the real message.
    try { Assembly.LoadFrom(Exe).GetType("Setup").GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dir, shortcut, false }); return null; }
    catch (TargetInvocationException error) { return error.InnerException.Message; }
  }
  static int SelfTest(string tmp, out string stderr) {
    var start = new ProcessStartInfo(Exe, "--self-test") { UseShellExecute = false, RedirectStandardError = true };
    // On Unix, Path.GetTempPath follows TMPDIR, so this redirects Setup.exe's temporary files.
    // Null leaves the inherited value.
    if (tmp != null) start.EnvironmentVariables["TMPDIR"] = tmp;
    using var process = Process.Start(start);
    // Stderr is read to the end before waiting, so a full pipe buffer cannot block the child.
    stderr = process.StandardError.ReadToEnd();
    process.WaitForExit();
    return process.ExitCode;
  }
  /// <summary>
  /// Byte-for-byte match with the stub; false when the file was never written.
  /// </summary>
  static bool Same(string path, string stub) => File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(File.ReadAllBytes(Path.Combine(Here, stub)));
  static int Main(string[] args) {
    // With no arguments this runs as the parent. It starts itself with "cases" under an empty
    // HOME, so the per-user registry begins with no keys, and returns the child's exit code.
    if (args.Length == 0) {
      var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "cases") { UseShellExecute = false };
      start.EnvironmentVariables["HOME"] = Folder();
      using var child = Process.Start(start);
      child.WaitForExit();
      return child.ExitCode;
    }
    // The fresh HOME has no runtime key yet, so 6 is the expected exit.
    Check("self-test exits 6 while the runtime is absent", SelfTest(null, out _) == 6);

    bool refused = true;
    // Each name gets its own folder. `&=` keeps a single failure false: the message must match,
    // the file must be untouched, and it must stay the only file in the tree.
    foreach (string taken in new[] { "Solbelio-World.exe", "Uninstall-Solbelio.exe", Path.Combine("system", "L2.exe") }) {
      string dir = Folder(), file = Path.Combine(dir, taken);
      Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, "mine");
      refused &= Install(dir, false) == "Виберіть окрему папку для лаунчера." && File.ReadAllText(file) == "mine" && Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length == 1;
    }
    Check("a folder holding either file or system/L2.exe is refused and left as it was", refused);

    string folder = Folder(), app = Path.Combine(folder, "Solbelio-World.exe"), un = Path.Combine(folder, "Uninstall-Solbelio.exe");
    // Install also runs the embedded runtime installer, so the pv value must exist afterwards.
    bool installed = Install(folder, false) == null && Registry.CurrentUser.OpenSubKey(Edge)?.GetValue("pv") != null;
    installed &= Same(app, "Solbelio-World.txt") && Same(un, "Uninstall-Solbelio.txt") && Directory.GetFiles(folder, "*.tmp").Length == 0;
    using (var key = Registry.CurrentUser.OpenSubKey(Reg))
      installed &= key != null && (string)key.GetValue("InstallLocation") == Path.GetFullPath(folder) && (string)key.GetValue("DisplayName") == "Solbelio World Launcher"
        && (string)key.GetValue("DisplayVersion") == "1.0.3" && (string)key.GetValue("Publisher") == "Solbelio World"
        && (string)key.GetValue("DisplayIcon") == app && (string)key.GetValue("UninstallString") == "\"" + un + "\"";
    Check("install runs the runtime installer, extracts both files and writes the uninstall entry", installed);
    // The entry from the previous case is still present. A successful install returns null, and
    // `?.` then makes this false.
    Check("a second install is refused", Install(Folder(), false)?.StartsWith("Лаунчер уже встановлено.") == true);
    Check("self-test exits 0 once the runtime is registered", SelfTest(null, out _) == 0);

    // Deleting the entry lets the next install get past the already-installed check.
    Registry.CurrentUser.DeleteSubKey(Reg, false);
    string other = Folder();
    bool rolled = Install(other, true) != null && Registry.CurrentUser.OpenSubKey(Reg) == null;
    Check("a failing shortcut step rolls back the entry and both files", rolled && !File.Exists(Path.Combine(other, "Solbelio-World.exe")) && !File.Exists(Path.Combine(other, "Uninstall-Solbelio.exe")));

    // GetTempFileName creates a file, so TMPDIR points at a file rather than a folder and the
    // self-test's temporary work fails.
    string plain = Path.GetTempFileName();
    Check("an error in the self-test exits 1 with the message on stderr", SelfTest(plain, out string stderr) == 1 && stderr.Trim().Length > 0);
    Console.WriteLine($"{passed} passed, {failed} failed");
    // The parent hands this code on unchanged.
    return failed == 0 ? 0 : 1;
  }
}
