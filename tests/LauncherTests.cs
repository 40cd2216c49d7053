/*
 * Tests the CSLens launcher executable in two ways. One test calls its private Main by reflection
 * while holding the single-instance mutex, and checks that a plain start sets the named
 * show-window event and an --autostart start does not. The other runs the executable under mono
 * with XDG_DATA_HOME set to a fresh temp folder, then checks its stdout and the files it leaves in
 * the app folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class LauncherTests {
  static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Four levels up from the test output folder; the src and stubs folders are resolved from here.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
  static readonly string Exe = Path.Combine(Bin, "CSLens.exe");

  [Fact]
  public void LaterStartSignalsTheRunningCopyUnlessAutostart() {
    bool createdNew;
    // Holding this mutex first makes each Main call below run as a later start of an already
    // running copy.
    using (new Mutex(true, @"Local\CSLens.Desktop", out createdNew))
    using (var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CSLens.ShowWindow")) {
      var main = Assembly.LoadFrom(Exe).GetType("Launcher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
      main.Invoke(null, new object[] { new string[0] });
      // WaitOne(0) polls without blocking, and on an AutoReset event a successful poll also clears
      // it, so the next check sees only the autostart call.
      Assert.True(showSignal.WaitOne(0));
      main.Invoke(null, new object[] { new[] { "--autostart" } });
      Assert.False(showSignal.WaitOne(0));
    }
  }

  static string Start(string data, string args) {
    var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
    psi.UseShellExecute = false;
    psi.RedirectStandardOutput = true;
    psi.WorkingDirectory = Path.Combine(Root, "stubs");
    psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
    using (var p = Process.Start(psi)) {
      string output = p.StandardOutput.ReadToEnd();
      // Reading stdout to the end before waiting keeps a full pipe from stalling the child.
      p.WaitForExit();
      return output;
    }
  }

  [Fact]
  public void OwningStartPreparesTheAppFolderAndRunsTheScript() {
    string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    string app = Path.Combine(data, "CSRep-Link"), code = Path.Combine(app, "pairing-code.txt"), ps = Path.Combine(app, "Desktop.ps1");
    Directory.CreateDirectory(Path.Combine(Bin, "windows"));
    // Different codes in the two places show that the copy next to the executable, not the windows
    // subfolder one, is used.
    File.WriteAllText(Path.Combine(Bin, "pairing-code.txt"), "111111");
    File.WriteAllText(Path.Combine(Bin, "windows", "pairing-code.txt"), "222222");

    Assert.Contains("-File\n" + ps + "\nCSLENS_DESKTOP_EXE=" + Exe + "\nCSLENS_DESKTOP_AUTOSTART=0", Start(data, ""));
    Assert.Equal("111111", File.ReadAllText(code));
    Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src/app.ico")), File.ReadAllBytes(Path.Combine(app, "CSLens.ico")));
    Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src/cslens.png")), File.ReadAllBytes(Path.Combine(app, "CSLens.png")));

    // Changing the code and blanking the script checks that a second start keeps an existing
    // pairing code but restores the script from src.
    File.WriteAllText(code, "333333");
    File.WriteAllText(ps, "");
    Assert.Contains("CSLENS_DESKTOP_AUTOSTART=1", Start(data, "--autostart"));
    Assert.Equal("333333", File.ReadAllText(code));
    Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src/Desktop.ps1")), File.ReadAllBytes(ps));
  }
}
