/*
 * UI tests that open the installer wizard form and drive it through its private controls, read by
 * reflection, much as a user would. Each test gets its own temp root, which the constructor sets
 * as XDG_CONFIG_HOME; xUnit builds a new instance for every test. A click that opens modal dialogs
 * goes through Tikla, whose timer answers them from inside the dialog's message loop. Along the
 * way it records message-box text in sorular, so later asserts can check what the wizard said.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NorroDex.Tests
{
    // Needs a display (xvfb-run). The MetaQuotes root is XDG_CONFIG_HOME/MetaQuotes, as Mono maps ApplicationData.
    public class SihirbazTests
    {
        /// <summary>
        /// This is fresh for every test because xUnit builds a new class instance for each fact.
        /// </summary>
        private readonly string kok = Ortak.Gecici();
        /// <summary>
        /// Holds message-box texts in the order they appeared, across every form opened in one
        /// test.
        /// </summary>
        private readonly List<string> sorular = new List<string>();

        public SihirbazTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", kok); }

        /// <summary>
        /// Reads a private instance field of the form by name; a misspelled name makes GetField
        /// return null and the call throw.
        /// </summary>
        private static T Al<T>(Sihirbaz f, string ad)
        {
            return (T)typeof(Sihirbaz).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        // Answers each dialog the next click opens: message boxes with cevap (their text goes to sorular),
        // the folder dialog with klasor.
        private void Tikla(Sihirbaz f, string dugme, DialogResult cevap = DialogResult.No, string klasor = null)
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing while PerformClick is
            // blocked in a modal dialog's loop.
            var zaman = new Timer { Interval = 100 };
            zaman.Tick += delegate
            {
                foreach (Form d in Application.OpenForms)
                {
                    // Skips the wizard itself and hidden forms, so only a newly opened dialog is
                    // answered.
                    if (d == f || !d.Visible) continue;
                    // The folder dialog's form is recognised by its owner field; any other dialog
                    // is treated as a message box, and its text is read from msgbox_text.
                    FieldInfo sahip = d.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo yazi = d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (sahip != null) ((FolderBrowserDialog)sahip.GetValue(d)).SelectedPath = klasor;
                    else sorular.Add((string)yazi.GetValue(d));
                    // Setting DialogResult closes the modal dialog, and the return answers only
                    // one dialog per tick.
                    d.DialogResult = sahip != null ? DialogResult.OK : cevap;
                    return;
                }
            };
            zaman.Start();
            // Disposing in finally stops the timer even if the click throws, so it cannot answer
            // dialogs from a later click.
            try { Al<Button>(f, dugme).PerformClick(); }
            finally { zaman.Dispose(); }
        }

        private Sihirbaz Ac()
        {
            var f = new Sihirbaz();
            // Showing the form runs its start-up scan, whose results the tests read right after.
            f.Show();
            return f;
        }

        [Fact]
        public void Start_ListsRegisteredTerminalsAndRescanRebuildsTheList()
        {
            using (Sihirbaz f = Ac())
            {
                ComboBox cmb = Al<ComboBox>(f, "cmbTerm");
                // The root is empty at first, so the list is empty and the log says nothing was
                // found.
                Assert.Equal(0, cmb.Items.Count);
                Assert.Contains("No MetaTrader 5 found automatically.", Al<TextBox>(f, "txtLog").Text);
                // This registers after the form is open, so the terminal only appears after Yenile
                // is clicked, and the list must hold exactly one item rather than gain a
                // duplicate.
                string hash = Ortak.Kaydet(kok, Path.Combine(kok, "MT5"));
                Tikla(f, "btnYenile");
                Assert.Equal(hash, ((Terminal)cmb.SelectedItem).Hash);
                Assert.Equal(1, cmb.Items.Count);
            }
        }

        [Fact]
        public void Browse_AddsAMetaTraderFolderAndRefusesAnyOther()
        {
            string tasinabilir = Path.Combine(kok, "Portable");
            Directory.CreateDirectory(Path.Combine(tasinabilir, "MQL5"));
            Ortak.Kaydet(kok, Path.Combine(kok, "MT5"));
            using (Sihirbaz f = Ac())
            {
                ComboBox cmb = Al<ComboBox>(f, "cmbTerm");
                // A portable folder picked through the folder dialog is added and selected, giving
                // two items.
                Tikla(f, "btnGozat", klasor: tasinabilir);
                Assert.Equal(2, cmb.Items.Count);
                Assert.Equal(tasinabilir, ((Terminal)cmb.SelectedItem).DataDir);
                // The root is not a terminal, so a warning box appears and the list stays at two.
                Tikla(f, "btnGozat", klasor: kok);
                Assert.Equal(2, cmb.Items.Count);
                Assert.Contains("does not look like a MetaTrader 5 installation", sorular[0]);
            }
        }

        [Fact]
        public void Install_WritesTheFilesStartsTheTerminalAndClosesItOnTheNextRun()
        {
            string kur = Path.Combine(kok, "MT5"), hash = Ortak.Kaydet(kok, kur);
            var t = new Terminal { InstallDir = kur };
            string robot = Ortak.Veri(kok, hash, "MQL5/Experts/EVROMEX/EVROMEX_Robot_Plus.ex5");
            Directory.CreateDirectory(Path.GetDirectoryName(robot));
            File.WriteAllText(robot, "old");
            try
            {
                using (Sihirbaz f = Ac())
                {
                    // The spaces around the key must be trimmed before it goes into the preset.
                    Al<TextBox>(f, "txtAnahtar").Text = " KEY-7 ";
                    Al<TextBox>(f, "txtSembol").Text = "XAUUSD.pro";
                    // With the risk box ticked, no question is asked, so sorular must stay empty.
                    Al<CheckBox>(f, "chkRisk").Checked = true;
                    Tikla(f, "btnKur");
                    Assert.Empty(sorular);
                    // The existing robot file must be kept as .bak before the new one replaces it.
                    Assert.Equal("old", File.ReadAllText(robot + ".bak"));
                    Assert.Equal("", File.ReadAllText(robot));
                    // With the default Plus package and the first risk row, no InpRiskSeviye line
                    // is written.
                    Assert.Equal("InpRiskKabul=true\r\nInpLisansAnahtari=KEY-7\r\n", File.ReadAllText(Ortak.Veri(kok, hash, "MQL5/Presets/NorroDex.set")));
                    Assert.Contains("Symbol=XAUUSD.pro", File.ReadAllText(Ortak.Veri(kok, hash, "config/norrodex.ini")));
                    Assert.Contains("2. WebRequest permission for https://api.vendor.example: done automatically.", Al<TextBox>(f, "txtLog").Text);
                    Assert.True(Al<Button>(f, "btnSite").Visible);

                    // The first install left the terminal running; reinstalling and answering Yes
                    // must stop that process and start a new one.
                    List<System.Diagnostics.Process> ilk, sonra;
                    Assert.True(Cekirdek.MtCalisiyor(t, out ilk));
                    Tikla(f, "btnKur", DialogResult.Yes);
                    Assert.Contains("MetaTrader 5 is running.", sorular[0]);
                    // ilk holds the processes from before the second click, so HasExited shows
                    // they were closed.
                    Assert.True(ilk[0].HasExited);
                    Assert.True(Cekirdek.MtCalisiyor(t, out sonra));
                }
                // After the form is disposed, the terminal is still running and was started with
                // the data folder's config directory.
                Assert.Contains("/config:" + Ortak.Veri(kok, hash, "config"), Ortak.Durdur(t));
            }
            finally { Ortak.Durdur(t); }
        }

        [Fact]
        public void Install_SaysWhatIsMissingBeforeItStarts()
        {
            using (Sihirbaz f = Ac())
            {
                // With nothing registered, the button only asks for a terminal to be selected
                // first.
                Tikla(f, "btnKur");
                Assert.Equal("Select a MetaTrader 5 installation first.", sorular[0]);
            }
            string hash = Ortak.Kaydet(kok, Path.Combine(kok, "MT5"));
            using (Sihirbaz f = Ac())
            {
                // With a terminal but no risk acceptance, answering No to the warning must stop
                // before any MQL5 folder is made; its text is sorular[1] because the first form
                // already added one.
                Tikla(f, "btnKur", DialogResult.No);
                Assert.Contains("You have not accepted the risk disclosure.", sorular[1]);
                Assert.False(Directory.Exists(Ortak.Veri(kok, hash, "MQL5")));
            }
        }

        [Fact]
        public void RiskRow_IsChosenApartFromThePackage()
        {
            string kur = Path.Combine(kok, "MT5"), hash = Ortak.Kaydet(kok, kur);
            try
            {
                using (Sihirbaz f = Ac())
                {
                    // Plus and the first risk row are the defaults, and rbR2 is hidden while Plus
                    // is chosen.
                    Assert.True(Al<RadioButton>(f, "rbPlus").Checked && Al<RadioButton>(f, "rbR0").Checked);
                    Assert.False(Al<RadioButton>(f, "rbR2").Visible);
                    Al<RadioButton>(f, "rbPro").Checked = true;
                    // Choosing Pro reveals rbR2, and picking it must write InpRiskSeviye=2 and
                    // install the Pro robot.
                    Al<RadioButton>(f, "rbR2").Checked = true;
                    Assert.True(Al<RadioButton>(f, "rbPro").Checked && Al<RadioButton>(f, "rbR2").Visible);
                    Al<CheckBox>(f, "chkRisk").Checked = true;
                    Tikla(f, "btnKur");
                    Assert.Contains("InpRiskSeviye=2\r\n", File.ReadAllText(Ortak.Veri(kok, hash, "MQL5/Presets/NorroDex.set")));
                    Assert.True(File.Exists(Ortak.Veri(kok, hash, "MQL5/Experts/EVROMEX/EVROMEX_Robot_Pro.ex5")));
                    // Switching to Lite must hide rbR2 again.
                    Al<RadioButton>(f, "rbLite").Checked = true;
                    Assert.False(Al<RadioButton>(f, "rbR2").Visible);
                }
            }
            finally { Ortak.Durdur(new Terminal { InstallDir = kur }); }
        }
    }
}
