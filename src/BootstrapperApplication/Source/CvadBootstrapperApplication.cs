/*
 * Runs a WiX managed bootstrapper application with a Windows Forms dialog that collects monitoring
 * settings, drives the engine through detect, plan and apply, and then runs an elevated PowerShell
 * configuration script. Run builds the form and starts detection once it is shown.
 * OnDetectComplete either plans at once (non-full display or uninstall) or enables the install
 * button, whose handler validates the fields, writes them to a temporary file and plans.
 * OnPlanComplete applies, and OnApplyComplete hands the temporary file to the script on a
 * background task. Engine callbacks and the task update controls through Ui, and the shared result
 * field is passed to engine.Quit after the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using WixToolset.BootstrapperApplicationApi;

namespace Prirodor.CvadMonitor.Bootstrapper
{
    public sealed class CvadBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// Used only to set the grey cue text that each text box shows while it is empty.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EmSetCueBanner = 0x1501;
        private Form form;
        private Button installButton;
        private Label status;
        private ProgressBar progress;
        /// <summary>
        /// Keys are the FieldDefinition names; they are matched against the keys of the saved
        /// settings JSON and are written as keys into the generated input file.
        /// </summary>
        private readonly Dictionary<string, TextBox> fields = new Dictionary<string, TextBox>();
        /// <summary>
        /// Captured in OnCreate and read in the detect and apply callbacks to choose between silent
        /// planning and the interactive form.
        /// </summary>
        private IBootstrapperCommand command;
        private IntPtr windowHandle;
        /// <summary>
        /// Holds the last engine status or the exit code chosen by Fail or CloseWithResult; Run
        /// passes it to engine.Quit.
        /// </summary>
        private int result;
        /// <summary>
        /// Stays null until ValidateAndWriteInput succeeds, so OnApplyComplete skips configuration
        /// when planning came straight from detection.
        /// </summary>
        private string inputPath;

        protected override void OnCreate(CreateEventArgs args)
        {
            base.OnCreate(args);
            this.command = args.Command;
        }

        /// <summary>
        /// Application.Run blocks until the form closes, so Quit runs only after the last UI
        /// callback has set result.
        /// </summary>
        protected override void Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            this.BuildForm();
            // Reading Handle creates the window now, which gives Detect and Apply a valid handle
            // and makes IsHandleCreated true for Ui.
            this.windowHandle = this.form.Handle;
            // Detection waits until the form is visible, so its completion callback always finds
            // controls it can update.
            this.form.Shown += delegate { this.engine.Detect(this.windowHandle); };
            Application.Run(this.form);
            this.engine.Quit(this.result);
        }

        private sealed class FieldDefinition
        {
            public FieldDefinition(string name, string label, string example, bool isPassword)
            {
                this.Name = name;
                this.Label = label;
                this.Example = example;
                this.IsPassword = isPassword;
            }
            public string Name { get; private set; }
            public string Label { get; private set; }
            public string Example { get; private set; }
            public bool IsPassword { get; private set; }
        }

        private void BuildForm()
        {
            this.form = new Form
            {
                Text = "Installation de Prirodor CVAD Monitor",
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(650, 665),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false
            };

            var title = new Label { Text = "Installation et configuration Citrix CVAD", Location = new Point(24, 20), AutoSize = true, Font = new Font("Segoe UI", 15F, FontStyle.Bold) };
            this.form.Controls.Add(title);

            var definitions = new[] {
                new FieldDefinition("SqlServer", "Serveur ou instance SQL", "Ex. sql01.example.local ou sql01\\instance", false),
                new FieldDefinition("SqlPort", "Port TCP SQL (facultatif)", "Vide = résolution SqlClient/SQL Browser", false),
                new FieldDefinition("MonitorDatabase", "Base Monitor", "Ex. CitrixSiteMonitoring", false),
                new FieldDefinition("LicenseServer", "Serveur de licences", "Ex. 27000@licenses01.example.local", false),
                new FieldDefinition("TotalLicenses", "Licences contractuelles", "Ex. 100", false),
                new FieldDefinition("DashboardPort", "Port du dashboard", "Ex. 8788", false),
                new FieldDefinition("ServiceAccount", "Compte de service", "Ex. EXAMPLE\\svc-cvad-monitor", false),
                new FieldDefinition("LicenseFile", "Fichier de licence", "Facultatif — une demande d’essai signée sera créée", false),
                new FieldDefinition("Password", "Mot de passe", "Mot de passe du compte de service", true)
            };

            // Rows start at 75 and step by 45, so the ninth field sits at 435, above the status
            // label at 495.
            int top = 75;
            foreach (FieldDefinition definition in definitions)
            {
                var label = new Label { Text = definition.Label, Location = new Point(26, top + 4), Size = new Size(225, 24) };
                var box = new TextBox { Text = String.Empty, Location = new Point(255, top), Size = new Size(360, 26), UseSystemPasswordChar = definition.IsPassword };
                // wParam 1 keeps the example text visible even while the box has focus.
                SendMessage(box.Handle, EmSetCueBanner, (IntPtr)1, definition.Example);
                this.fields.Add(definition.Name, box);
                this.form.Controls.Add(label);
                this.form.Controls.Add(box);
                // The licence box is narrowed to 275 so that it ends at 530, leaving room for the
                // browse button at 535.
                if (definition.Name == "LicenseFile")
                {
                    box.Size = new Size(275, 26);
                    var browse = new Button { Text = "Parcourir…", Location = new Point(535, top), Size = new Size(80, 26) };
                    browse.Click += delegate
                    {
                        using (var dialog = new OpenFileDialog())
                        {
                            dialog.Filter = "Licence Prirodor (*.license;*.json)|*.license;*.json|Tous les fichiers (*.*)|*.*";
                            if (dialog.ShowDialog(this.form) == DialogResult.OK) { box.Text = dialog.FileName; }
                        }
                    };
                    this.form.Controls.Add(browse);
                }
                top += 45;
            }

            this.status = new Label { Text = "Vérification de l’installation…", Location = new Point(26, 495), Size = new Size(589, 44) };
            this.progress = new ProgressBar { Location = new Point(26, 545), Size = new Size(589, 22) };
            // Stays disabled until OnDetectComplete decides that the interactive path applies.
            this.installButton = new Button { Text = "Installer et configurer", Location = new Point(415, 598), Size = new Size(150, 36), Enabled = false };
            var cancel = new Button { Text = "Annuler", Location = new Point(570, 598), Size = new Size(70, 36) };
            this.installButton.Click += this.Install;
            // The dialog closes only when installing is still allowed or nothing has progressed;
            // once the button is disabled and progress is above 0, the click does nothing.
            cancel.Click += delegate { if (this.installButton.Enabled || this.progress.Value == 0) { this.CloseWithResult(unchecked((int)0x800704C7)); } };
            this.form.FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                // Closing is blocked only between 1 and 99 percent; at 0 (failure reset) or 100
                // (configuration phase) the window may close.
                if (!this.installButton.Enabled && this.progress.Value > 0 && this.progress.Value < 100) { args.Cancel = true; }
            };
            this.form.Controls.Add(this.status);
            this.form.Controls.Add(this.progress);
            this.form.Controls.Add(this.installButton);
            this.form.Controls.Add(cancel);

            // Runs after every field is registered, so the lookups by name in LoadExistingSettings
            // find their boxes.
            this.LoadExistingSettings();
        }

        /// <summary>
        /// Prefills fields from a settings file under ProgramData. Unknown keys and null values are
        /// skipped, the password is never restored, and any read or parse error is swallowed,
        /// leaving the fields empty.
        /// </summary>
        private void LoadExistingSettings()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prirodor", "CVAD Monitor", "installer-settings.json");
                if (!File.Exists(path)) { return; }
                var serializer = new JavaScriptSerializer();
                Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                foreach (var item in values)
                {
                    TextBox box;
                    if (item.Key != "Password" && this.fields.TryGetValue(item.Key, out box) && item.Value != null)
                    {
                        // Invariant culture keeps numbers from the JSON, such as 100, formatted as
                        // plain digits.
                        box.Text = Convert.ToString(item.Value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                // A named instance such as sql01\instance clears the port so that the saved values
                // pass the instance-plus-port rule in ValidateAndWriteInput.
                if (this.fields["SqlServer"].Text.Contains("\\")) { this.fields["SqlPort"].Text = String.Empty; }
            }
            catch { }
        }

        /// <summary>
        /// Validation runs before the controls are disabled, so invalid input shows a message and
        /// leaves the form editable. Plan is asynchronous and continues in OnPlanComplete.
        /// </summary>
        private void Install(object sender, EventArgs args)
        {
            try
            {
                this.ValidateAndWriteInput();
                this.installButton.Enabled = false;
                this.SetFieldsEnabled(false);
                this.status.Text = "Préparation de l’installation…";
                this.engine.Plan(LaunchAction.Install);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Paramètres invalides", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ValidateAndWriteInput()
        {
            foreach (var pair in this.fields)
            {
                // Every field except LicenseFile and SqlPort is required; whitespace alone counts
                // as empty, for the password too.
                if (pair.Key != "LicenseFile" && pair.Key != "SqlPort" && String.IsNullOrWhiteSpace(pair.Value.Text))
                {
                    throw new InvalidOperationException("Tous les champs obligatoires doivent être renseignés.");
                }
            }

            // 0 means no port was given, for example with tcp:sql01,1433 typed as the server.
            int sqlPort = 0;
            string sqlPortText = this.fields["SqlPort"].Text.Trim();
            if (!String.IsNullOrWhiteSpace(sqlPortText))
            {
                if (!Int32.TryParse(sqlPortText, out sqlPort) || sqlPort < 1 || sqlPort > 65535)
                {
                    throw new InvalidOperationException("Le port SQL est invalide.");
                }
            }
            if (sqlPort > 0 && this.fields["SqlServer"].Text.Trim().Contains("\\"))
            {
                throw new InvalidOperationException("Ne combinez pas une instance SQL nommée avec un port séparé. Laissez le port vide pour utiliser SQL Browser, ou saisissez tcp:SERVEUR,PORT.");
            }

            int dashboardPort; int totalLicenses;
            // Int32.TryParse accepts surrounding spaces by default, so " 8788 " passes; the range
            // 1 to 65535 is checked afterwards.
            if (!Int32.TryParse(this.fields["DashboardPort"].Text, out dashboardPort) || dashboardPort < 1 || dashboardPort > 65535)
            {
                throw new InvalidOperationException("Le port du dashboard est invalide.");
            }
            // Only a lower bound of 1 applies; any positive Int32 is accepted.
            if (!Int32.TryParse(this.fields["TotalLicenses"].Text, out totalLicenses) || totalLicenses < 1)
            {
                throw new InvalidOperationException("Le nombre de licences est invalide.");
            }

            // The GUID in "N" format (32 hex digits) gives each attempt its own file in the user's
            // temp folder.
            this.inputPath = Path.Combine(Path.GetTempPath(), "Prirodor-CVAD-Monitor-" + Guid.NewGuid().ToString("N") + ".cfg");
            List<string> lines = new List<string>();
            foreach (var pair in this.fields)
            {
                if (pair.Key == "Password")
                {
                    // The password is not trimmed. It is protected with DPAPI at machine scope, so
                    // a process running under another account on the same machine can unprotect
                    // it, and the plain UTF-8 buffer is zeroed afterwards.
                    byte[] bytes = Encoding.UTF8.GetBytes(pair.Value.Text);
                    try
                    {
                        byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                        lines.Add("Password=" + Convert.ToBase64String(protectedBytes));
                    }
                    finally { Array.Clear(bytes, 0, bytes.Length); }
                }
                else { lines.Add(pair.Key + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value.Text.Trim()))); }
            }
            // UTF-8 is written without a byte order mark.
            File.WriteAllLines(this.inputPath, lines, new UTF8Encoding(false));
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            this.result = args.Status;
            this.Ui(delegate
            {
                // A negative status is a failure and leaves the install button enabled for a
                // retry.
                if (args.Status < 0) { this.Fail("La détection du produit a échoué.", args.Status); return; }
                if (this.command.Display != Display.Full || this.command.Action == LaunchAction.Uninstall)
                {
                    // Silent, passive or uninstall runs plan immediately with the command's own
                    // action and never write an input file.
                    this.engine.Plan(this.command.Action);
                }
                else
                {
                    this.status.Text = "Renseignez les paramètres puis lancez l’installation.";
                    this.installButton.Enabled = true;
                }
            });
        }

        /// <summary>
        /// Runs on the engine's thread, so Apply is called directly and only the failure message is
        /// sent to the UI thread.
        /// </summary>
        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            this.result = args.Status;
            if (args.Status < 0)
            {
                this.Ui(delegate { this.Fail("La préparation de l’installation a échoué.", args.Status); });
                return;
            }
            this.engine.Apply(this.windowHandle);
        }

        protected override void OnProgress(ProgressEventArgs args)
        {
            // ProgressBar.Value throws outside its 0 to 100 range, hence the clamp; the status
            // text still shows the raw percentage.
            this.Ui(delegate { this.progress.Value = Math.Max(0, Math.Min(100, args.OverallPercentage)); this.status.Text = "Installation des composants… " + args.OverallPercentage + "%"; });
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            this.result = args.Status;
            if (args.Status < 0)
            {
                this.Ui(delegate { this.Fail("L’installation des composants a échoué.", args.Status); });
                return;
            }
            // Uninstall, or an install planned without the form, ends here with exit code 0 and no
            // configuration step.
            if (this.command.Action == LaunchAction.Uninstall || String.IsNullOrEmpty(this.inputPath))
            {
                this.Ui(delegate { this.CloseWithResult(0); });
                return;
            }
            // Setting progress to 100 lets the form close again while the script runs.
            this.Ui(delegate { this.progress.Value = 100; this.status.Text = "Configuration d’IIS et première collecte…"; });
            // The script is awaited on a pool thread so that neither the engine callback nor the
            // UI thread blocks during WaitForExit.
            Task.Run(delegate { this.RunConfiguration(); });
        }

        /// <summary>
        /// Starts the configuration script through the shell with the runas verb, which needs
        /// UseShellExecute, and waits for it. A nonzero exit code or a start failure becomes an
        /// exception that Fail reports, leaving the form ready for another attempt.
        /// </summary>
        private void RunConfiguration()
        {
            try
            {
                string script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Prirodor", "CVAD Monitor", "installer", "Configure-CvadMonitor-FromBootstrapper.ps1");
                var info = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -InputPath \"" + this.inputPath + "\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) { throw new InvalidOperationException("La configuration a échoué avec le code " + process.ExitCode + "."); }
                }
                this.Ui(delegate { this.status.Text = "Installation terminée. La première collecte a réussi."; MessageBox.Show("Prirodor CVAD Monitor est installé et opérationnel.", "Installation réussie", MessageBoxButtons.OK, MessageBoxIcon.Information); this.CloseWithResult(0); });
            }
            catch (Exception exception)
            {
                this.Ui(delegate { this.Fail(exception.Message, unchecked((int)0x80004005)); });
            }
        }

        /// <summary>
        /// Resets progress to 0, which re-enables Cancel and closing, and formats the code as eight
        /// hex digits; -1 shows as (0xFFFFFFFF).
        /// </summary>
        private void Fail(string message, int statusCode)
        {
            this.result = statusCode;
            this.progress.Value = 0;
            this.status.Text = message + " (0x" + statusCode.ToString("X8") + ")";
            this.installButton.Enabled = true;
            this.SetFieldsEnabled(true);
            MessageBox.Show(this.status.Text, "Échec de l’installation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void SetFieldsEnabled(bool enabled)
        {
            foreach (TextBox box in this.fields.Values) { box.Enabled = enabled; }
        }

        /// <summary>
        /// The temporary input file is deleted before closing, and a failed delete is ignored.
        /// Close still passes through the FormClosing guard.
        /// </summary>
        private void CloseWithResult(int exitCode)
        {
            this.result = exitCode;
            if (!String.IsNullOrEmpty(this.inputPath) && File.Exists(this.inputPath)) { try { File.Delete(this.inputPath); } catch { } }
            this.form.Close();
        }

        /// <summary>
        /// From another thread the action is queued with BeginInvoke and runs later; on the UI
        /// thread, or before a handle exists, it runs inline.
        /// </summary>
        private void Ui(Action action)
        {
            if (this.form.IsHandleCreated && this.form.InvokeRequired) { this.form.BeginInvoke(action); }
            else { action(); }
        }
    }

    static class Program
    {
        /// <summary>
        /// The process exit code reaches the engine through engine.Quit in Run, so Main returns 0
        /// in every case.
        /// </summary>
        static int Main()
        {
            ManagedBootstrapperApplication.Run(new CvadBootstrapperApplication());
            return 0;
        }
    }
}
