/*
 * Installs a trading robot into a chosen MetaTrader 5 terminal, either through a fixed-size
 * Windows Forms wizard or through a console path selected by "--sessiz". Both paths fill an Ayar
 * from the user's input and pick a Terminal, either from Cekirdek.Bul or from a folder. They then
 * call Cekirdek in the same order: a running check with Kapat, then Kur, WebRequestIzni and
 * Baslat. A false result from Kur ends the run before Baslat is reached. Progress text goes
 * through a string callback, which is the wizard's log box or the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorroDex
{
    internal class Sihirbaz : Form
    {
        /// <summary>
        /// These colours style every control the helper methods create: Arka for backgrounds, Panel
        /// for inputs and plain buttons, Yazi for text, Soluk for the subtitle, and Kobalt only for
        /// the highlighted Install button.
        /// </summary>
        private static readonly Color Arka = Color.FromArgb(11, 14, 20);
        private static readonly Color Panel = Color.FromArgb(20, 25, 36);
        private static readonly Color Yazi = Color.FromArgb(226, 232, 244);
        private static readonly Color Soluk = Color.FromArgb(139, 150, 172);
        private static readonly Color Kobalt = Color.FromArgb(40, 98, 255);

        private ComboBox cmbTerm;
        private Button btnGozat;
        private Button btnYenile;
        private RadioButton rbLite, rbPlus, rbPro;
        private RadioButton rbR0, rbR1, rbR2, rbR3;
        private Label lblRisk;
        private System.Windows.Forms.Panel pnlRisk;  // own group for the risk row, apart from the package buttons
        private TextBox txtAnahtar, txtSembol, txtLog;
        private CheckBox chkRisk;
        private Button btnKur, btnSite;
        private Label lblSon;
        /// <summary>
        /// Holds the same terminals that cmbTerm shows: Tara replaces the whole list and Gozat
        /// appends to it.
        /// </summary>
        private List<Terminal> terminaller = new List<Terminal>();

        /// <summary>
        /// Lays out every control at absolute pixel positions inside the 640x676 client area, then
        /// calls Tara so the drop-down is already filled when the form first shows.
        /// </summary>
        public Sihirbaz()
        {
            Text = "EVROMEX Setup";
            ClientSize = new Size(640, 676);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Arka;
            ForeColor = Yazi;
            Font = new Font("Segoe UI", 9.5f);

            Label baslik = Etiket("EVROMEX Robot Setup", 20, 14, 600, 34, new Font("Segoe UI", 18f, FontStyle.Bold | FontStyle.Italic));
            baslik.ForeColor = Color.White;
            Label alt = Etiket("Installs the EVROMEX trading robot into your MetaTrader 5.", 20, 50, 600, 20);
            alt.ForeColor = Soluk;

            Etiket("1. MetaTrader 5 installation", 20, 84, 400, 20);
            cmbTerm = new ComboBox { Left = 20, Top = 108, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel, ForeColor = Yazi, FlatStyle = FlatStyle.Flat };
            btnGozat = Dugme("Browse...", 468, 106, 80, 28, false);
            btnYenile = Dugme("Rescan", 554, 106, 70, 28, false);
            btnGozat.Click += Gozat;
            btnYenile.Click += delegate { Tara(); };
            Controls.Add(cmbTerm);

            Etiket("2. Package", 20, 148, 300, 20);
            rbLite = Radyo("Lite  -  fixed 0.01 lot, max 2 trades a day", 20, 172);
            rbPlus = Radyo("Plus  -  all strategies, robot manages risk", 20, 198);
            // Plus is preselected, so if the user changes nothing, Kur writes Paket as "plus".
            rbPlus.Checked = true;
            rbPro = Radyo("Pro  -  AI plan, you choose risk 0.5% / 1% / 2%", 20, 224);
            lblRisk = Etiket("Risk per trade:", 44, 254, 110, 20);
            // pnlRisk must exist before any RadyoK call, because RadyoK turns form coordinates
            // into panel coordinates using pnlRisk.Left and Top. Keeping the risk buttons in this
            // panel makes them a separate radio group from the package buttons.
            pnlRisk = new System.Windows.Forms.Panel { Left = 150, Top = 252, Width = 474, Height = 24, BackColor = Arka };
            Controls.Add(pnlRisk);
            rbR0 = RadyoK("Let the robot decide", 150, 252, 160);
            rbR0.Checked = true;
            rbR1 = RadyoK("Low 0.5%", 312, 252, 85);
            rbR2 = RadyoK("Medium 1%", 398, 252, 100);
            rbR3 = RadyoK("High 2%", 500, 252, 90);
            // Only rbPro is wired, but CheckedChanged fires both when Pro gains and when it loses
            // its check, so this covers every switch. The call below hides the risk row at start
            // because Plus is selected.
            rbPro.CheckedChanged += delegate { RiskGoster(); };
            RiskGoster();

            Etiket("3. License key (leave empty to start the free trial on a live account)", 20, 288, 600, 20);
            txtAnahtar = Kutu(20, 312, 604);

            Etiket("4. Gold symbol (auto-detected; type it only if detection fails)", 20, 346, 600, 20);
            txtSembol = Kutu(20, 370, 200);

            chkRisk = new CheckBox
            {
                Left = 20, Top = 406, Width = 604, Height = 44,
                Text = "I have read the risk disclosure: trading leveraged products can lose all of my deposit, no profit is guaranteed, this is not investment advice, and I am responsible for all trading decisions.",
                ForeColor = Yazi, BackColor = Arka
            };
            Controls.Add(chkRisk);

            btnKur = Dugme("Install", 20, 458, 604, 40, true);
            btnKur.Click += Kur;

            txtLog = new TextBox
            {
                Left = 20, Top = 510, Width = 604, Height = 116,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Panel, ForeColor = Yazi, BorderStyle = BorderStyle.None
            };
            Controls.Add(txtLog);

            lblSon = null;
            btnSite = Dugme("Open robot-vendor.example", 20, 634, 604, 34, false);
            btnSite.Visible = false;
            btnSite.Click += delegate { Process.Start("https://robot-vendor.example"); };

            Tara();
        }

        /// <summary>
        /// Adds the label to the form and returns it so callers can restyle it; a non-null font
        /// replaces the inherited form font.
        /// </summary>
        private Label Etiket(string s, int x, int y, int w, int h, Font f = null)
        {
            Label lb = new Label { Text = s, Left = x, Top = y, Width = w, Height = h, ForeColor = Yazi, BackColor = Color.Transparent };
            if (f != null) lb.Font = f;
            Controls.Add(lb);
            return lb;
        }

        private RadioButton Radyo(string s, int x, int y)
        {
            RadioButton r = new RadioButton { Text = s, Left = x, Top = y, Width = 600, Height = 24, ForeColor = Yazi, BackColor = Arka };
            Controls.Add(r);
            return r;
        }

        private RadioButton RadyoK(string s, int x, int y, int w)
        {
            // Example: rbR1 requested at (312, 252) with the panel at (150, 252) lands at local
            // position (162, 0).
            RadioButton r = new RadioButton { Text = s, Left = x - pnlRisk.Left, Top = y - pnlRisk.Top, Width = w, Height = 24, ForeColor = Yazi, BackColor = Arka };
            pnlRisk.Controls.Add(r);
            return r;
        }

        /// <summary>
        /// Hides the label and buttons but leaves their checked state alone. Kur reads rbR1 to rbR3
        /// whatever the package is, so picking High under Pro and then switching to Plus still
        /// gives Risk 3.
        /// </summary>
        private void RiskGoster()
        {
            bool goster = rbPro.Checked;
            lblRisk.Visible = rbR0.Visible = rbR1.Visible = rbR2.Visible = rbR3.Visible = goster;
        }

        private TextBox Kutu(int x, int y, int w)
        {
            TextBox t = new TextBox { Left = x, Top = y, Width = w, BackColor = Panel, ForeColor = Yazi, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(t);
            return t;
        }

        private Button Dugme(string s, int x, int y, int w, int h, bool vurgu)
        {
            Button b = new Button { Text = s, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = vurgu ? Kobalt : Panel, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// DoEvents lets the log repaint between steps while Kur runs on the UI thread. It also
        /// processes clicks, which is why Kur disables btnKur for its whole run.
        /// </summary>
        private void Yaz(string s)
        {
            txtLog.AppendText(s + Environment.NewLine);
            Application.DoEvents();
        }

        /// <summary>
        /// Passes null to Bul, where the console path passes SahteKok. Because the list is rebuilt,
        /// terminals added through Browse disappear on Rescan, and the first found entry is
        /// selected.
        /// </summary>
        private void Tara()
        {
            cmbTerm.Items.Clear();
            terminaller = Cekirdek.Bul(null);
            foreach (Terminal t in terminaller) cmbTerm.Items.Add(t);
            if (cmbTerm.Items.Count > 0) cmbTerm.SelectedIndex = 0;
            else Yaz("No MetaTrader 5 found automatically. Use Browse... to pick the install folder (or a portable folder).");
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. A folder that KlasordenTerminal rejects shows a
        /// message. An accepted terminal is appended to both lists and selected.
        /// </summary>
        private void Gozat(object s, EventArgs e)
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Select the MetaTrader 5 installation folder (contains terminal64.exe) or a portable data folder (contains MQL5).";
                if (fb.ShowDialog() != DialogResult.OK) return;
                Terminal t = Cekirdek.KlasordenTerminal(fb.SelectedPath, null);
                if (t == null) { MessageBox.Show("That folder does not look like a MetaTrader 5 installation (no terminal64.exe / MQL5 folder).", "EVROMEX Setup"); return; }
                terminaller.Add(t);
                cmbTerm.Items.Add(t);
                cmbTerm.SelectedItem = t;
            }
        }

        /// <summary>
        /// Validates the selection, asks again if the risk box is unchecked, builds the Ayar, then
        /// walks the Cekirdek steps and writes each outcome to the log.
        /// </summary>
        private void Kur(object s, EventArgs e)
        {
            Terminal t = cmbTerm.SelectedItem as Terminal;
            if (t == null) { MessageBox.Show("Select a MetaTrader 5 installation first.", "EVROMEX Setup"); return; }
            // Continuing here leaves RiskKabul false, which is what the warning text refers to.
            if (!chkRisk.Checked)
            {
                if (MessageBox.Show("You have not accepted the risk disclosure. The robot will NOT open new trades until it is accepted in the robot settings. Continue anyway?",
                    "EVROMEX Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            Ayar ayar = new Ayar();
            ayar.Paket = rbLite.Checked ? "lite" : (rbPro.Checked ? "pro" : "plus");
            ayar.Anahtar = txtAnahtar.Text.Trim();
            ayar.Sembol = txtSembol.Text.Trim();
            ayar.RiskKabul = chkRisk.Checked;
            // Maps the risk buttons to 1, 2 or 3; "Let the robot decide" or no selection gives 0.
            ayar.Risk = rbR1.Checked ? 1 : (rbR2.Checked ? 2 : (rbR3.Checked ? 3 : 0));
            // The finally block re-enables the button on every exit, including cancels, a failed
            // Kur and a Baslat error.
            btnKur.Enabled = false;
            try
            {
                List<Process> calisan;
                // Only a running terminal leads to the question and to Kapat; if Kapat returns
                // false, the run stops before Kur.
                if (Cekirdek.MtCalisiyor(t, out calisan))
                {
                    if (MessageBox.Show("MetaTrader 5 is running. We need to close it and reopen it with the robot attached.\r\n\r\nMake sure you have no unsaved work. Open trades stay open on the server.\r\n\r\nClose and restart MetaTrader now?",
                        "EVROMEX Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    { Yaz("Cancelled."); return; }
                    if (!Cekirdek.Kapat(t, Yaz, false)) return;
                }
                string iniYolu, sembol;
                if (!Cekirdek.Kur(t, ayar, Yaz, out iniYolu, out sembol)) { Yaz("Installation failed. Nothing was started."); return; }
                // The result of WebRequestIzni decides which closing instructions SonTalimat
                // returns. A Baslat exception is logged and returns early, so btnSite stays
                // hidden.
                bool webAcik = Cekirdek.WebRequestIzni(t, Yaz);
                try { Cekirdek.Baslat(t, iniYolu, Yaz, false); }
                catch (Exception ex) { Yaz("ERROR starting MetaTrader: " + ex.Message); return; }
                Yaz("");
                Yaz(Cekirdek.SonTalimat(webAcik));
                btnSite.Visible = true;
            }
            finally { btnKur.Enabled = true; }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Returns the value after the first exact match of ad. The loop stops one short of the
        /// end, so a flag given last has no value: {"--paket","pro"} gives "pro", {"--paket"} gives
        /// null.
        /// </summary>
        private static string Arg(string[] args, string ad)
        {
            for (int k = 0; k < args.Length - 1; k++) if (args[k] == ad) return args[k + 1];
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match anywhere in args, including positions that are values of
        /// other flags.
        /// </summary>
        private static bool Var(string[] args, string ad)
        {
            return Array.IndexOf(args, ad) >= 0;
        }

        /// <summary>
        /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment. The
        /// returned int becomes the process exit code.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (Var(args, "--sessiz")) return Sessiz(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Sihirbaz());
            return 0;
        }

        /// <summary>
        /// Exit codes: 0 on success, 1 when Kur fails, 2 when no terminal is chosen, 3 when a
        /// running terminal blocks the run or Kapat fails.
        /// </summary>
        private static int Sessiz(string[] args)
        {
            Action<string> yaz = delegate(string s) { Console.WriteLine(s); };
            Ayar ayar = new Ayar();
            // Missing flags fall back to package "plus", empty key and symbol, and null folders.
            ayar.Paket = Arg(args, "--paket") ?? "plus";
            ayar.Anahtar = Arg(args, "--anahtar") ?? "";
            ayar.Sembol = Arg(args, "--sembol") ?? "";
            ayar.RobotKlasor = Arg(args, "--robot-klasor");
            ayar.SahteKok = Arg(args, "--sahte-kok");
            ayar.RiskKabul = Var(args, "--risk-kabul");
            string r = (Arg(args, "--risk") ?? "robot").ToLowerInvariant();
            // Accepts low, medium or high in any case. Anything else, including the default
            // "robot", gives 0, matching the wizard's "Let the robot decide".
            ayar.Risk = r == "low" ? 1 : (r == "medium" ? 2 : (r == "high" ? 3 : 0));
            // A non-empty --sahte-kok is passed to Bul and KlasordenTerminal, skips the running
            // check, goes to Kapat and Baslat, and makes Baslat run without --evet.
            bool sahte = !string.IsNullOrEmpty(ayar.SahteKok);
            Terminal t = null;
            string belirt = Arg(args, "--terminal");
            List<Terminal> liste = Cekirdek.Bul(ayar.SahteKok);
            // --terminal matches a Hash or an InstallDir, case-insensitively and ignoring trailing
            // backslashes. The last match wins, and a folder lookup is the fallback. Without the
            // flag, exactly one found terminal is required; zero or several print the list and
            // exit 2.
            if (belirt != null)
            {
                foreach (Terminal x in liste)
                    if (x.Hash == belirt || string.Equals(x.InstallDir.TrimEnd('\\'), belirt.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) t = x;
                if (t == null) t = Cekirdek.KlasordenTerminal(belirt, ayar.SahteKok);
            }
            else if (liste.Count == 1) t = liste[0];
            else { yaz("Found " + liste.Count + " terminal(s); specify --terminal <hash|path>."); foreach (Terminal x in liste) yaz("  " + x.Hash + "  " + x); return 2; }
            if (t == null) { yaz("ERROR: terminal not found."); return 2; }
            yaz("Terminal: " + t);
            List<Process> calisan;
            // Without --evet a running terminal ends the run with 3. Kapat is still called on
            // every run that passes this check.
            if (!sahte && !Var(args, "--evet") && Cekirdek.MtCalisiyor(t, out calisan)) { yaz("MetaTrader is running; pass --evet to allow closing it."); return 3; }
            if (!Cekirdek.Kapat(t, yaz, sahte)) return 3;
            string iniYolu, sembol;
            if (!Cekirdek.Kur(t, ayar, yaz, out iniYolu, out sembol)) return 1;
            Cekirdek.WebRequestIzni(t, yaz);
            // Without --evet or sahte the robot is installed but MetaTrader is not started, and
            // the exit code is still 0.
            if (sahte || Var(args, "--evet")) Cekirdek.Baslat(t, iniYolu, yaz, sahte);
            else yaz("(--evet not given: MetaTrader not started)");
            yaz("OK");
            return 0;
        }
    }
}
