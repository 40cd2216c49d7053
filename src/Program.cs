/*
 * A named mutex held for the whole run decides which start owns the session, and any later start
 * only sets a named auto-reset event and returns. The owning start prepares its files in local app
 * data, then blocks until the hidden PowerShell process exits, so the mutex stays held exactly as
 * long as the script runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
  [STAThread]
  static void Main(string[] args) {
    try {
      bool createdNew;
      using (var guard = new Mutex(true, @"Local\CSLens.Desktop", out createdNew))
      using (var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CSLens.ShowWindow")) {
        if (!createdNew) {
          // An autostart launch that finds a copy already running exits quietly instead of
          // signalling.
          if (Array.IndexOf(args, "--autostart") < 0) showSignal.Set();
          return;
        }

        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CSRep-Link");
        Directory.CreateDirectory(appDir);
        string codePath = Path.Combine(appDir, "pairing-code.txt");
        string startDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        foreach (var legacy in new[] { Path.Combine(startDir, "pairing-code.txt"), Path.Combine(startDir, "windows", "pairing-code.txt") }) {
          // Checked on each pass, so the first legacy file found wins and an existing code is
          // never overwritten.
          if (!File.Exists(codePath) && File.Exists(legacy)) File.Copy(legacy, codePath);
        }
        string ps = Path.Combine(appDir, "Desktop.ps1");
        // File.Create truncates, so the bundled files are rewritten from resources on every owning
        // start.
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Desktop.ps1"))
        using (var output = File.Create(ps))
          input.CopyTo(output);
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
        using (var output = File.Create(Path.Combine(appDir, "CSLens.ico")))
          icon.CopyTo(output);
        using (var logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("cslens.png"))
        using (var output = File.Create(Path.Combine(appDir, "CSLens.png")))
          logo.CopyTo(output);

        string pws = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        var psi = new ProcessStartInfo(pws, "-NoProfile -STA -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // Passes the launcher's own path, and "1" for an autostart launch or "0" otherwise.
        psi.EnvironmentVariables["CSLENS_DESKTOP_EXE"] = Assembly.GetExecutingAssembly().Location;
        psi.EnvironmentVariables["CSLENS_DESKTOP_AUTOSTART"] = Array.IndexOf(args, "--autostart") >= 0 ? "1" : "0";
        // Waiting keeps the mutex and event alive; returning early would let a second start become
        // owner.
        using (var p = Process.Start(psi))
          p.WaitForExit();
      }
    } catch (Exception error) {
      MessageBox.Show("Не удалось запустить CSLens.\n" + error.Message, "CSLens", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }
}
