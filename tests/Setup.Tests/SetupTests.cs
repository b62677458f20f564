using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// One class, so the tests run one after another (one of them runs a window in this process).
public class SetupTests
{
    // The built Setup.exe beside this test dll (not xunit's shadow copy, which lacks its config and libwinstub.so).
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");

    static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    // Runs a Setup.exe with no display (the finish window's own process then ends at once) and
    // stdin closed (the closing "press Enter" reads nothing); gives its exit code and output.
    static (int rc, string output) Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables.Remove("DISPLAY");
        using (var p = Process.Start(psi))
        {
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    [Fact] // job 1: the set-up file carries payload.zip (with files/setup.ps1) and koi64.png
    public void Resources_are_embedded()
    {
        var asm = typeof(Finish).Assembly;
        Assert.NotNull(asm.GetManifestResourceStream("koi64.png"));
        using (var zip = new ZipArchive(asm.GetManifestResourceStream("payload.zip")))
            Assert.Contains("files/setup.ps1", zip.Entries.Select(e => e.FullName));
    }

    [Fact] // jobs 2-4: unpacks, runs setup.ps1 in PowerShell (at the path Program computes, through
            // the console stand-in), the app lands in the folder, finish.json is read, exit 0
    public void Install_puts_the_app_in_the_folder_and_ends_0()
    {
        string target = Path.Combine(TempDir(), "Calsavel CFD");
        var (rc, output) = Run(Exe, "\"" + target + "\"");
        Assert.True(rc == 0, output);
        Assert.True(File.Exists(Path.Combine(target, "Calsavel.exe")), output);
        Assert.Contains("Calsavel CFD is installed.", output);
        // a folder named with its closing separator reaches the script whole
        string slashed = Path.Combine(TempDir(), "Calsavel CFD");
        (rc, output) = Run(Exe, "\"" + slashed + "\\\\\"");
        Assert.True(rc == 0 && File.Exists(Path.Combine(slashed, "Calsavel.exe")), output);
    }

    [Fact] // --show-finish FILE: the window shows; its Start click (dry run) is logged; Main gives 0
    public void Show_finish_logs_the_start_click_and_ends_0()
    {
        string dir = TempDir(), app = Path.Combine(dir, "Calsavel.exe"), json = Path.Combine(dir, "finish.json");
        File.WriteAllText(app, "");
        File.WriteAllText(json, "{\"version\": \"1.0.0\", \"app_exe\": \"" + app.Replace("\\", "\\\\") + "\", \"start_menu\": \"\", \"desktop_shortcut\": \"\"}");
        string log = Path.Combine(Path.GetTempPath(), "calsavel-cfd-finish.log");
        File.Delete(log);
        Environment.SetEnvironmentVariable("CALSAVEL_FINISH_DRYRUN", "1");
        EventHandler click = null;
        click = (s, e) =>
        {
            foreach (Form f in Application.OpenForms)
                if (f.Visible && f.AcceptButton is Button b) { Application.Idle -= click; b.PerformClick(); return; }
        };
        Application.Idle += click;
        object rc = typeof(Finish).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--show-finish", json } });
        Assert.Equal(0, rc);
        Assert.Contains("start: " + app, File.ReadAllText(log));
    }

    [Fact] // a payload without files/setup.ps1 ends with 1: the built exe, its payload's entry renamed
    public void Payload_without_setup_ps1_ends_1()
    {
        string dir = TempDir(), exe = Path.Combine(dir, "Setup.exe");
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Exe), "*"))
            if (f.EndsWith(".config") || f.EndsWith(".so")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        // The zip's entry names are stored as plain bytes; renaming setup.ps1 to setup.ps0 keeps
        // the sizes and checksums valid.
        byte[] b = File.ReadAllBytes(Exe), from = Encoding.ASCII.GetBytes("files/setup.ps1");
        int n = 0;
        for (int i = 0; i + from.Length <= b.Length; i++)
            if (Enumerable.Range(0, from.Length).All(k => b[i + k] == from[k])) { b[i + from.Length - 1] = (byte)'0'; n++; }
        Assert.Equal(2, n); // local header and central directory
        File.WriteAllBytes(exe, b);
        var (rc, output) = Run(exe, "");
        Assert.Equal(1, rc);
        Assert.Contains("setup.ps1 is missing", output);
    }
}
