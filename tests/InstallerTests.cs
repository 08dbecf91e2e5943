/*
 * UI tests drive the installer window and its console-writing engine stub in-process. Start runs
 * the bootstrapper on a background thread, sends the engine's console lines to a StringWriter, and
 * waits until the main form's install button is enabled. Every control read or write goes through
 * On, Do or Click onto the form's thread, and Wait polls such probes until they give a non-default
 * value. Quit joins the thread and returns the last "Quit:" line. Each test leaves process-wide
 * state behind (console output, PATH, the settings file, temp .cfg files), and Dispose closes the
 * forms and resets the PATH and the settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Prirodor.CvadMonitor.Bootstrapper;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

// One class, so that xunit runs these UI tests one at a time.
public sealed class InstallerTests : IDisposable
{
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prirodor", "CVAD Monitor", "installer-settings.json");
    /// <summary>
    /// Nine values in text-box control order, which Fill writes by index; the mistakes in
    /// RefusesInvalidSettingsWithoutPlanning each overwrite a few of them.
    /// </summary>
    private static readonly string[] Valid = { "sql01\\inst", "", "CitrixSiteMonitoring", "27000@lic01.example.local", "100", "8788", "EXAMPLE\\svc", "", "secret" };
    /// <summary>
    /// Saved once per test instance so Dispose can restore the PATH that UseStubs and the failure
    /// test change.
    /// </summary>
    private readonly string path = Environment.GetEnvironmentVariable("PATH");
    private readonly StringWriter output = new StringWriter();
    private Thread thread;
    private Form form;

    public void Dispose()
    {
        // Forms are closed newest first on the UI thread, so dialogs go before the main window and
        // the message loop can end. BeginInvoke needs a created handle, hence the check.
        if (this.thread != null && this.thread.IsAlive && this.form.IsHandleCreated) { this.form.BeginInvoke((Action)delegate { foreach (Form open in Application.OpenForms.Cast<Form>().Reverse().ToList()) { open.Close(); } }); }
        // Bounded wait; the thread is a background one, so if the loop never ends it cannot keep
        // the test process alive.
        this.thread?.Join(10000);
        File.Delete(Settings);
        Environment.SetEnvironmentVariable("PATH", this.path);
    }

    [Fact]
    public void StartsDetectsThenCancels()
    {
        this.Start();
        Assert.Equal(9, this.On(() => this.form.Controls.OfType<TextBox>().Count()));
        Assert.True(this.On(() => this.Named("Renseignez les paramètres puis lancez l’installation.").Visible && this.Named("Parcourir…").Enabled && this.Named("Annuler").Enabled));
        this.Click("Annuler");
        // Cancelling right after detection must end the run with this quit code rather than zero.
        Assert.Equal("Quit: 0x800704C7", this.Quit());
    }

    [Fact]
    public void PrefillsFromThePreviousInstallationButNotThePassword()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Settings));
        // The C# escaping yields a JSON \\ and so a single backslash in the value. A password is
        // present on purpose, and the test expects it not to be shown.
        File.WriteAllText(Settings, "{\"SqlServer\":\"sql01\\\\inst\",\"SqlPort\":1433,\"MonitorDatabase\":\"Monitoring\",\"Password\":\"secret\"}");
        this.Start();
        // Boxes 0 to 2 and 8 are checked; box 1 must stay empty even though the file holds SqlPort
        // 1433, and box 8 must not receive the stored password.
        Assert.Equal(new[] { "sql01\\inst", "", "Monitoring", "" }, this.On(() => this.Boxes().Where((box, index) => index < 3 || index == 8).Select(box => box.Text).ToArray()));
    }

    [Fact]
    public void BrowsePutsTheChosenLicenceFileInItsField()
    {
        string licence = Path.Combine(Here, "test.license");
        File.WriteAllText(licence, "{}");
        this.Start();
        this.Click("Parcourir…");
        // The file dialog is found by the file-type text in its combo box, not by a title. The
        // search runs inside On because the open forms are read on the UI thread.
        Form dialog = this.Wait(() => this.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Controls.OfType<ComboBox>().Any(box => box.Text.Contains("(*.license;*.json)")))));
        this.Do(delegate
        {
            // The empty combo box is taken as the file-name field; typing a path there and
            // pressing Open must send it to box 7.
            dialog.Controls.OfType<ComboBox>().First(box => box.Text == "").Text = licence;
            dialog.Controls.OfType<Button>().First(button => button.Text == "Open").PerformClick();
        });
        Assert.True(this.Wait(() => this.On(() => this.Boxes()[7].Text == licence)));
    }

    [Fact]
    public void InstallsConfiguresAndRecordsTheSettings()
    {
        this.UseStubs();
        string[] inputs = Inputs();
        this.Start();
        this.Fill(Valid);
        this.Click("Installer et configurer");
        // Polls until the progress bar is part-way, then tries Cancel and closing the window. The
        // probe succeeds only if the form is still visible, that is, only if both are refused
        // during apply.
        Assert.True(this.Wait(() => this.On(delegate
        {
            var progress = this.form.Controls.OfType<ProgressBar>().Single();
            if (progress.Value == 0 || progress.Value == 100) { return false; }
            ((Button)this.Named("Annuler")).PerformClick();
            this.form.Close();
            return this.form.Visible;
        })));
        this.Dismiss("Installation réussie");
        Assert.Equal("Quit: 0x00000000", this.Quit());
        Assert.Contains("Plan: Install", this.output.ToString());
        // The temp .cfg files must be the same set as before the run.
        Assert.Equal(inputs, Inputs());
        string settings = File.ReadAllText(Settings);
        Assert.Contains("\"SqlServer\":\"sql01\\\\inst\"", settings);
        Assert.Contains("\"ServiceAccount\":\"EXAMPLE\\\\svc\"", settings);
        // The settings file keeps the entered values but must never record the password.
        Assert.DoesNotContain("Password", settings);
    }

    [Fact]
    public void RefusesInvalidSettingsWithoutPlanning()
    {
        this.Start();
        // Each mistake is pairs of box index and text: {"0","sql01","1","65536"} sets box 0 to
        // "sql01" and box 1 to "65536". Fill restores the valid values first, so each case tests
        // only its own change.
        foreach (var mistake in new[] { new[] { "2", "" }, new[] { "0", "sql01", "1", "65536" }, new[] { "1", "1433" }, new[] { "5", "0" }, new[] { "4", "0" } })
        {
            this.Fill(Valid);
            this.Do(delegate { for (int index = 0; index < mistake.Length; index += 2) { this.Boxes()[int.Parse(mistake[index])].Text = mistake[index + 1]; } });
            this.Click("Installer et configurer");
            this.Dismiss("Paramètres invalides");
        }
        // None of the refused attempts may reach the engine's Plan.
        Assert.DoesNotContain("Plan:", this.output.ToString());
    }

    [Fact]
    public void ReportsAFailedConfigurationAndAllowsAnotherTry()
    {
        // The stubs directory is left out of the PATH, so the configuration step fails instead of
        // reaching the stubs.
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        string[] inputs = Inputs();
        this.Start();
        this.Fill(Valid);
        this.Click("Installer et configurer");
        this.Dismiss("Échec de l’installation");
        Assert.Contains("(0x80004005)", this.On(() => this.form.Controls.OfType<Label>().ElementAt(10).Text));
        Assert.True(this.Wait(() => this.On(() => this.Boxes().All(box => box.Enabled) && this.Named("Installer et configurer").Enabled)));
        Assert.Equal(0, this.On(() => this.form.Controls.OfType<ProgressBar>().Single().Value));
        // Another try, rather than closing the window: under Mono a window closed after this box may never end its loop.
        this.UseStubs();
        this.Click("Installer et configurer");
        this.Dismiss("Installation réussie");
        Assert.Equal("Quit: 0x00000000", this.Quit());
        // Only the .cfg files created during this test are checked and removed.
        foreach (string input in Inputs().Except(inputs))
        {
            // Another account (the elevated script's) must be able to read the password.
            byte[] password = Convert.FromBase64String(File.ReadAllLines(input).Single(line => line.StartsWith("Password=")).Substring(9));
            // Substring(9) drops "Password="; the value must be machine-scope DPAPI with no extra
            // entropy, so any local account can unprotect it.
            Assert.Equal("secret", Encoding.UTF8.GetString(ProtectedData.Unprotect(password, null, DataProtectionScope.LocalMachine)));
            File.Delete(input);
        }
    }

    [Theory]
    [InlineData("/quiet", "Plan: Install")]
    [InlineData("/uninstall", "Plan: Uninstall")]
    public void UnattendedCommandsPlanApplyAndQuit(string argument, string plan)
    {
        // A separate process under mono, because the stub's Run reads switches from
        // Environment.GetCommandLineArgs and no window should appear.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "CvadBootstrapperApplication.exe") + "\" " + argument) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            Assert.True(process.WaitForExit(60000));
            // The engine stub's lines must come exactly in this order, and nothing else is
            // written.
            Assert.Equal(new[] { "Detect", plan, "Apply", "Quit: 0x00000000" }, process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    private void Start()
    {
        // Console.SetOut is process-wide, so the engine stub's writes from any thread land in this
        // test's buffer.
        Console.SetOut(this.output);
        this.thread = new Thread(() => ManagedBootstrapperApplication.Run(new CvadBootstrapperApplication())) { IsBackground = true };
        this.thread.Start();
        // The form is not yet known, so OpenForms is read off the UI thread; if that throws
        // InvalidOperationException, Wait simply tries again.
        this.form = this.Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Installation de Prirodor CVAD Monitor"));
        // The install button becomes enabled only once startup is done, so tests may begin to act
        // from here.
        this.Wait(() => this.On(() => this.Named("Installer et configurer").Enabled));
    }

    /// <summary>
    /// Four levels up from the build output; ':' as separator assumes a Unix PATH.
    /// </summary>
    private void UseStubs() { Environment.SetEnvironmentVariable("PATH", Path.Combine(Here, "../../../../stubs") + ":" + this.path); }

    private static string[] Inputs() { return Directory.GetFiles(Path.GetTempPath(), "Prirodor-CVAD-Monitor-*.cfg"); }

    private TextBox[] Boxes() { return this.form.Controls.OfType<TextBox>().ToArray(); }

    private Control Named(string text) { return this.form.Controls.Cast<Control>().First(control => control.Text == text); }

    private void Fill(string[] values) { this.Do(delegate { for (int index = 0; index < values.Length; index++) { this.Boxes()[index].Text = values[index]; } }); }

    /// <summary>
    /// BeginInvoke, not Invoke, so a modal box opened by the click does not block the test thread.
    /// </summary>
    private void Click(string button) { this.form.BeginInvoke((Action)(() => ((Button)this.Named(button)).PerformClick())); }

    private void Dismiss(string caption)
    {
        Form box = this.Wait(() => this.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == caption)));
        this.Do(box.Close);
    }

    private string Quit()
    {
        // Null if the run has not ended within ten seconds. Trim strips any trailing '\r' left by
        // the split on '\n'.
        if (!this.thread.Join(10000)) { return null; }
        return this.output.ToString().Split('\n').Last(line => line.StartsWith("Quit: ")).Trim();
    }

    /// <summary>
    /// Invoke runs the delegate on the form's thread and blocks until it returns its value.
    /// </summary>
    private T On<T>(Func<T> action) { return (T)this.form.Invoke(action); }

    private void Do(Action action) { this.form.Invoke(action); }

    private T Wait<T>(Func<T> probe)
    {
        // Polls every 50 ms for up to 30 s. A default result (null, false or 0) or an
        // InvalidOperationException counts as not ready yet.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30; Thread.Sleep(50))
        {
            try { T value = probe(); if (!Equals(value, default(T))) { return value; } } catch (InvalidOperationException) { }
        }
        throw new TimeoutException();
    }
}
