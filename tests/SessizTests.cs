/*
 * End-to-end tests that run the installer in silent mode through Ortak.Sessiz and check its exit
 * code, console output and the files it leaves behind. A fake root sends the terminal lookup into
 * a temporary folder, and --robot-klasor points it at the robot files. The exit codes seen here
 * are 0 for success, 1 for an unknown or missing package file, 2 when the terminal choice is
 * ambiguous or unknown, and 3 when a running terminal would have to be closed but --evet was not
 * given.
 */
using System.IO;
using Xunit;

namespace NorroDex.Tests
{
    public class SessizTests
    {
        [Fact]
        public void TestMode_InstallsIntoTheFakeRoot()
        {
            string kok = Ortak.Gecici();
            string hash = Ortak.Kaydet(kok, Path.Combine(kok, "MT5"));
            int kod;
            // --risk high must become InpRiskSeviye=3 in the preset, and --risk-kabul must write
            // InpRiskKabul=true.
            string cikti = Ortak.Sessiz("--sahte-kok " + kok + "/MetaQuotes --robot-klasor " + Ortak.Robot + " --paket pro --risk high --anahtar KEY-1 --risk-kabul", out kod);
            Assert.True(kod == 0, cikti);
            Assert.True(File.Exists(Ortak.Veri(kok, hash, "MQL5/Experts/EVROMEX/EVROMEX_Robot_Pro.ex5")));
            // The preset lines are compared exactly, so their order and the CRLF endings are part
            // of the contract.
            Assert.Equal("InpRiskKabul=true\r\nInpRiskSeviye=3\r\nInpLisansAnahtari=KEY-1\r\n", File.ReadAllText(Ortak.Veri(kok, hash, "MQL5/Presets/NorroDex.set")));
            Assert.Equal("KEY-1\r\n", File.ReadAllText(Path.Combine(kok, "MetaQuotes/Terminal/Common/Files/EVROMEX/lisans.txt")));
            Assert.Contains("Expert=EVROMEX\\EVROMEX_Robot_Pro\r\nExpertParameters=NorroDex.set\r\nSymbol=XAUUSD\r\n", File.ReadAllText(Ortak.Veri(kok, hash, "config/norrodex.ini")));
            Assert.Contains("WebRequest=1", File.ReadAllText(Ortak.Veri(kok, hash, "config/common.ini")));
            // Under a fake root the terminal is not launched; its command line is only printed.
            Assert.Contains("[TEST MODE] would start:", cikti);
        }

        [Fact]
        public void RealMode_ClosesTheRunningTerminalOnlyWithEvet()
        {
            string kok = Ortak.Gecici(), kur = Path.Combine(kok, "MT5");
            Ortak.Kaydet(kok, kur);
            var t = new Terminal { InstallDir = kur };
            int kod;
            // Without --sahte-kok the normal lookup is used, which Mono bases on XDG_CONFIG_HOME,
            // so pointing that variable at kok keeps the run inside the temp folder.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", kok);
            try
            {
                // Starts the terminal in the background so the installer finds it running.
                Ortak.Kabuk(t.Exe + " &", out kod);
                string cikti = Ortak.Sessiz("--robot-klasor " + Ortak.Robot, out kod);
                // Without --evet the installer must refuse with exit code 3 instead of closing the
                // terminal.
                Assert.True(kod == 3, cikti);
                cikti = Ortak.Sessiz("--robot-klasor " + Ortak.Robot + " --evet", out kod);
                Assert.True(kod == 0, cikti);
                Assert.Contains("MetaTrader closed.", cikti);
                // The text Durdur returns must contain /config:, showing that a terminal started
                // with the generated config is now running.
                Assert.Contains("/config:", Ortak.Durdur(t));
            }
            finally { Ortak.Durdur(t); }
        }

        [Fact]
        public void Errors_TerminalChoiceAndPackageFile()
        {
            string kok = Ortak.Gecici(), mq = kok + "/MetaQuotes";
            string a = Ortak.Kaydet(kok, Path.Combine(kok, "A"));
            Ortak.Kaydet(kok, Path.Combine(kok, "B"));
            string robot = " --robot-klasor " + Ortak.Robot;
            int kod;
            // With two terminals registered and no --terminal, the run must end with exit 2 and
            // list each hash.
            string cikti = Ortak.Sessiz("--sahte-kok " + mq + robot, out kod);
            Assert.Equal(2, kod);
            Assert.Contains("Found 2 terminal(s)", cikti);
            Assert.Contains(a, cikti);
            Ortak.Sessiz("--sahte-kok " + mq + robot + " --terminal " + a, out kod);
            Assert.Equal(0, kod);
            // --terminal also accepts an install folder, which is reported by its folder name.
            cikti = Ortak.Sessiz("--sahte-kok " + mq + robot + " --terminal " + kok + "/B", out kod);
            Assert.True(kod == 0 && cikti.Contains("Terminal: B "), cikti);
            // A folder that is neither registered nor a terminal gives exit 2.
            Ortak.Sessiz("--sahte-kok " + mq + robot + " --terminal " + kok + "/C", out kod);
            Assert.Equal(2, kod);
            // An unknown package word gives exit 1.
            Ortak.Sessiz("--sahte-kok " + mq + robot + " --terminal " + a + " --paket gold", out kod);
            Assert.Equal(1, kod);
            // a copy of the installer with no robot folder beside it
            File.Copy(Ortak.Exe, kok + "/NorroDex.exe");
            // This run has no --robot-klasor, so the default package Plus is looked for beside the
            // copy, and the missing file must fail with exit 1.
            cikti = Ortak.Kabuk("mono " + kok + "/NorroDex.exe --sessiz --sahte-kok " + mq + " --terminal " + a, out kod);
            Assert.True(kod == 1 && cikti.Contains("EVROMEX_Robot_Plus.ex5 not found"), cikti);
        }
    }
}
