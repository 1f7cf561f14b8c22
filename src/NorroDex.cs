/*
 * Finds MetaTrader 5 terminals on this machine, installs a packaged robot into the chosen
 * terminal's data folder and then starts or closes that terminal. Bul pairs each data folder with
 * its install folder by reading origin.txt through OriginOku, and KlasordenTerminal maps a folder
 * the user picked to a Terminal. Kur uses PaketAd, RobotKaynak and SembolAdaylari to copy the
 * robot and write a preset, an optional license file and a startup INI. Kur returns the INI path,
 * which Baslat passes to the terminal with /config. WebRequestIzni edits common.ini separately,
 * and Kapat and MtCalisiyor find running terminals by their exe path.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

namespace NorroDex
{
    /// <summary>
    /// One MetaTrader 5 install. DataDir holds MQL5, config and bases, and for portable installs it
    /// is the same folder as InstallDir. Hash is the data folder's name, and portable terminals
    /// built by KlasordenTerminal leave it null.
    /// </summary>
    internal class Terminal
    {
        public string Hash, InstallDir, DataDir;
        public bool Portable;                      // MetaTrader runs with /portable, lives inside InstallDir

        /// <summary>
        /// The trailing backslash is trimmed first, so "C:\X\Broker\" yields "Broker" instead of an
        /// empty string.
        /// </summary>
        public string Broker { get { return Path.GetFileName(InstallDir.TrimEnd('\\')); } }
        public string Exe { get { return Path.Combine(InstallDir, "terminal64.exe"); } }
        public override string ToString() { return Broker + "   -   " + InstallDir + (Portable ? "  [portable]" : ""); }
    }

    /// <summary>
    /// Settings for one install, read by Kur. Paket must be recognised by PaketAd, an empty Sembol
    /// triggers symbol detection, and SahteKok redirects MetaQuotesKok.
    /// </summary>
    internal class Ayar
    {
        public string Paket = "plus";          // lite | plus | pro
        public bool RiskKabul = false;         // risk disclosure accepted
        /// <summary>
        /// Risk reaches the preset only for Pro, and RiskAd labels any value outside 1-3 as "Let
        /// the robot decide".
        /// </summary>
        public int Risk = 0;                   // 0 let the robot decide | 1 Low | 2 Medium | 3 High (Pro)
        public string Anahtar = "";            // order key (written to the license file)
        public string Sembol = "";             // empty: auto-detect gold symbol
        public string RobotKlasor = "";        // override: where the .ex5 packages are
        public string SahteKok = "";           // test: fake MetaQuotes root
    }

    internal static class Cekirdek
    {
        public const string Site = "https://vendor.example";
        // Web Request host
        public const string WorkerUrl = "https://api.vendor.example";
        /// <summary>
        /// IzinliUrller allows both hosts. The manual-step message and SonTalimat repeat WorkerUrl
        /// as a literal: keep them in step.
        /// </summary>
        public const string EskiWorkerUrl = "https://api-old.vendor.example";

        /// <summary>
        /// Root folder that holds the per-terminal data folders. A non-empty override replaces
        /// %APPDATA%\MetaQuotes entirely, so a test can point at a fake tree.
        /// </summary>
        public static string MetaQuotesKok(string sahteKok)
        {
            if (!string.IsNullOrEmpty(sahteKok)) return sahteKok;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes");
        }

        /// <summary>
        /// Returns the first non-empty line of origin.txt, which Bul treats as the install path.
        /// The decoding follows the byte order mark. Without a mark, zero bytes at positions 1 and
        /// 3 are read as BOM-less UTF-16 LE, as in "C:" stored as 43 00 3A 00. Anything else falls
        /// back to the system ANSI code page.
        /// </summary>
        public static string OriginOku(string dosya)
        {
            byte[] ham = File.ReadAllBytes(dosya);
            string s;
            if (ham.Length >= 2 && ham[0] == 0xFF && ham[1] == 0xFE) s = Encoding.Unicode.GetString(ham, 2, ham.Length - 2);
            else if (ham.Length >= 2 && ham[0] == 0xFE && ham[1] == 0xFF) s = Encoding.BigEndianUnicode.GetString(ham, 2, ham.Length - 2);
            else if (ham.Length >= 3 && ham[0] == 0xEF && ham[1] == 0xBB && ham[2] == 0xBF) s = Encoding.UTF8.GetString(ham, 3, ham.Length - 3);
            else if (ham.Length >= 4 && ham[1] == 0 && ham[3] == 0) s = Encoding.Unicode.GetString(ham); // UTF-16 without BOM
            else s = Encoding.Default.GetString(ham);
            // Strips stray NUL characters, such as those left when odd-length or misdetected data
            // is decoded.
            s = s.Replace("\0", "");
            // RemoveEmptyEntries skips leading blank lines. A whitespace-only first line still
            // trims to "", and Bul then skips that terminal.
            string[] satirlar = s.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (satirlar.Length == 0) return "";
            return satirlar[0].Trim();
        }

        /// <summary>
        /// Each subfolder of &lt;root&gt;\Terminal that has a readable, non-empty origin.txt
        /// becomes a Terminal. Unreadable files are skipped silently, and the list is empty when
        /// the Terminal folder does not exist.
        /// </summary>
        public static List<Terminal> Bul(string sahteKok)
        {
            List<Terminal> liste = new List<Terminal>();
            string term = Path.Combine(MetaQuotesKok(sahteKok), "Terminal");
            if (!Directory.Exists(term)) return liste;
            foreach (string hash in Directory.GetDirectories(term))
            {
                string origin = Path.Combine(hash, "origin.txt");
                if (!File.Exists(origin)) continue;
                string kur;
                try { kur = OriginOku(origin); }
                catch { continue; }
                if (kur.Length == 0) continue;
                Terminal t = new Terminal();
                t.Hash = Path.GetFileName(hash);
                t.InstallDir = kur;
                t.DataDir = hash;
                liste.Add(t);
            }
            return liste;
        }

        // A folder containing MQL5 is a portable install; otherwise a known terminal with this install folder,
        // or a folder with terminal64.exe (portable).
        public static Terminal KlasordenTerminal(string klasor, string sahteKok)
        {
            // Trimming the trailing backslash lets "C:\MT5\" match a registered InstallDir of
            // "C:\MT5".
            klasor = klasor.TrimEnd('\\');
            // The MQL5 check comes first, so a folder with its own MQL5 is treated as a portable
            // data folder even when a registered terminal uses the same install path.
            if (Directory.Exists(Path.Combine(klasor, "MQL5")))
                return new Terminal { InstallDir = klasor, DataDir = klasor, Portable = true };
            foreach (Terminal t in Bul(sahteKok))
                if (string.Equals(t.InstallDir.TrimEnd('\\'), klasor, StringComparison.OrdinalIgnoreCase)) return t;
            // Last resort: an exe folder with no MQL5 and no registered data folder is treated as
            // portable, and Kur later creates MQL5 beneath it.
            if (File.Exists(Path.Combine(klasor, "terminal64.exe")))
                return new Terminal { InstallDir = klasor, DataDir = klasor, Portable = true };
            // Null when nothing matches, so callers must check before use.
            return null;
        }

        // Gold symbols present in the terminal's history folders (bases\<server>\history\<SYMBOL>\).
        public static List<string> SembolAdaylari(Terminal t)
        {
            // Walks bases\<server>\history\<symbol>. A symbol found on several servers is listed
            // once, but Contains is case-sensitive, so "gold" and "GOLD" would both be kept.
            List<string> adaylar = new List<string>();
            string bases = Path.Combine(t.DataDir, "bases");
            if (!Directory.Exists(bases)) return adaylar;
            foreach (string server in Directory.GetDirectories(bases))
            {
                string hist = Path.Combine(server, "history");
                if (!Directory.Exists(hist)) continue;
                foreach (string sym in Directory.GetDirectories(hist))
                {
                    string ad = Path.GetFileName(sym);
                    string ust = ad.ToUpperInvariant();
                    // StartsWith("GOLD") already covers the exact "GOLD" test. Names such as
                    // XAUUSD.r or GOLDmicro also qualify.
                    if (ust.StartsWith("XAUUSD") || ust == "GOLD" || ust.StartsWith("GOLD"))
                        if (!adaylar.Contains(ad)) adaylar.Add(ad);
                }
            }
            // Exact preferred names go first in this order, and the rest keep discovery order. For
            // example, found {GOLD, XAUUSD.r, XAUUSD} becomes [XAUUSD, GOLD, XAUUSD.r], and Kur
            // picks element 0.
            string[] onceliklar = { "XAUUSDm", "XAUUSD", "GOLD" };
            List<string> sirali = new List<string>();
            foreach (string o in onceliklar) if (adaylar.Contains(o)) sirali.Add(o);
            foreach (string a in adaylar) if (!sirali.Contains(a)) sirali.Add(a);
            return sirali;
        }

        /// <summary>
        /// Case-insensitive map to the capitalised name used in file names and the Expert path. Any
        /// other value gives null, which Kur reports as an unknown package. A null paket throws
        /// here.
        /// </summary>
        public static string PaketAd(string paket)
        {
            switch (paket.ToLowerInvariant())
            {
                case "lite": return "Lite";
                case "plus": return "Plus";
                case "pro": return "Pro";
            }
            return null;
        }

        /// <summary>
        /// override_ is a folder, because the file name is appended to it. The candidates are tried
        /// in order: the override, then the robot folder next to the executable, then a fixed
        /// folder. The first one holding the file wins.
        /// </summary>
        public static string RobotKaynak(string paketAd, string override_)
        {
            string ad = "EVROMEX_Robot_" + paketAd + ".ex5";
            List<string> adaylar = new List<string>();
            if (!string.IsNullOrEmpty(override_)) adaylar.Add(override_);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            adaylar.Add(Path.Combine(dir, "robot"));
            adaylar.Add(@"C:\EVROMEX Musteri Paketi"); // developer fallback
            foreach (string d in adaylar)
            {
                string yol = Path.Combine(d, ad);
                if (File.Exists(yol)) return yol;
            }
            return null;
        }

        /// <summary>
        /// Keeps only terminal64 processes whose full exe path matches this terminal, compared
        /// case-insensitively, so other installs are ignored. A process whose MainModule cannot be
        /// read is skipped and so counts as not running.
        /// </summary>
        public static bool MtCalisiyor(Terminal t, out List<Process> sureclar)
        {
            sureclar = new List<Process>();
            foreach (Process p in Process.GetProcessesByName("terminal64"))
            {
                try
                {
                    string yol = p.MainModule.FileName;
                    if (string.Equals(Path.GetFullPath(yol), Path.GetFullPath(t.Exe), StringComparison.OrdinalIgnoreCase))
                        sureclar.Add(p);
                }
                catch { }
            }
            return sureclar.Count > 0;
        }

        /// <summary>
        /// Creates the parent folder first. WriteAllText with Encoding.Unicode writes UTF-16 LE
        /// with its BOM.
        /// </summary>
        private static void Yaz(string dosya, string icerik)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dosya));
            File.WriteAllText(dosya, icerik, Encoding.Unicode); // MT5 expects UTF-16 with BOM
        }

        // Returns INI path + symbol used
        public static bool Kur(Terminal t, Ayar a, Action<string> log, out string iniYolu, out string sembol)
        {
            // Runs in order: package name, robot copy, symbol detection, preset, optional license
            // file, startup INI. Any failure is logged and returns false, but earlier steps stay
            // on disk. iniYolu is only meaningful when the result is true.
            iniYolu = null;
            // Starts from the user's symbol, and detection runs only when this is empty.
            sembol = a.Sembol;

            string paketAd = PaketAd(a.Paket);
            if (paketAd == null) { log("ERROR: unknown package '" + a.Paket + "'."); return false; }
            string kaynak = RobotKaynak(paketAd, a.RobotKlasor);
            if (kaynak == null) { log("ERROR: robot file EVROMEX_Robot_" + paketAd + ".ex5 not found next to the installer (robot folder)."); return false; }

            string mql5Dir = Path.Combine(t.DataDir, "MQL5");
            string expertDir = Path.Combine(mql5Dir, @"Experts\EVROMEX");
            string hedef = Path.Combine(expertDir, "EVROMEX_Robot_" + paketAd + ".ex5");
            try
            {
                Directory.CreateDirectory(expertDir);
                // The .bak is overwritten on every install, so only the immediately previous robot
                // version is kept.
                if (File.Exists(hedef)) { File.Copy(hedef, hedef + ".bak", true); log("Previous version backed up: " + hedef + ".bak"); }
                File.Copy(kaynak, hedef, true);
                log("Robot copied: " + hedef);
            }
            catch (Exception e)
            {
                log("ERROR copying robot (is MetaTrader locking the file?): " + e.Message);
                return false;
            }

            // Gold symbol (auto-detect if not given)
            if (string.IsNullOrEmpty(sembol))
            {
                List<string> adaylar = SembolAdaylari(t);
                if (adaylar.Count > 0)
                {
                    sembol = adaylar[0];
                    // For example, candidates [XAUUSD, GOLD] log "XAUUSD (other candidates:
                    // GOLD)".
                    log("Gold symbol detected: " + sembol + (adaylar.Count > 1 ? " (other candidates: " + string.Join(", ", adaylar.GetRange(1, adaylar.Count - 1).ToArray()) + ")" : ""));
                }
                else
                {
                    log("ERROR: could not detect the gold symbol (XAUUSD / XAUUSDm / GOLD). Type it in the Symbol box and try again.");
                    return false;
                }
            }

            try
            {
                StringBuilder set = new StringBuilder();
                // Writes key=value lines ending in CRLF, which Yaz stores as UTF-16. The risk line
                // is added only for Pro, and the key line only when a key was given.
                set.Append("InpRiskKabul=" + (a.RiskKabul ? "true" : "false") + "\r\n");
                if (paketAd == "Pro") { set.Append("InpRiskSeviye=" + a.Risk + "\r\n"); log("Risk level (Pro): " + RiskAd(a.Risk)); }
                if (!string.IsNullOrEmpty(a.Anahtar)) set.Append("InpLisansAnahtari=" + a.Anahtar + "\r\n");
                string setAd = "NorroDex.set";
                Yaz(Path.Combine(mql5Dir, @"Presets\" + setAd), set.ToString());
                log("Preset written: MQL5\\Presets\\" + setAd + (a.RiskKabul ? " (risk disclosure accepted)" : " (risk disclosure NOT accepted - robot will not open trades until ticked)"));

                if (!string.IsNullOrEmpty(a.Anahtar))
                {
                    // Portable terminals keep the license in their own MQL5\Files. Others use
                    // Terminal\Common\Files under the MetaQuotes root, honouring the same test
                    // override.
                    string commonFiles = t.Portable
                        ? Path.Combine(t.DataDir, @"MQL5\Files")
                        : Path.Combine(Path.Combine(MetaQuotesKok(a.SahteKok), "Terminal"), @"Common\Files");
                    string lisansDosya = Path.Combine(commonFiles, @"EVROMEX\lisans.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(lisansDosya));
                    // ASCII encoding turns any non-ASCII character in the key into '?'.
                    File.WriteAllText(lisansDosya, a.Anahtar + "\r\n", Encoding.ASCII);
                    log("License key saved: " + lisansDosya);
                }

                // The INI enables live trading and attaches the robot under Experts\<subfolder> on
                // the chosen symbol at H1. The robot takes its inputs from the preset written
                // above, referenced by file name.
                StringBuilder ini = new StringBuilder();
                ini.Append("; EVROMEX first-run config - used ONCE by the installer. Do not use it in a desktop shortcut\r\n");
                ini.Append("; ([StartUp] Expert adds another robot on every launch).\r\n");
                ini.Append("; WebRequest URLs are allowed by the installer in config\\common.ini [Experts].\r\n");
                ini.Append("[Experts]\r\nAllowLiveTrading=1\r\nEnabled=1\r\n");
                ini.Append("[StartUp]\r\n");
                ini.Append("Expert=EVROMEX\\EVROMEX_Robot_" + paketAd + "\r\n");
                ini.Append("ExpertParameters=" + setAd + "\r\n");
                ini.Append("Symbol=" + sembol + "\r\nPeriod=H1\r\n");
                // This path is returned to the caller for Baslat's /config argument.
                iniYolu = Path.Combine(t.DataDir, @"config\norrodex.ini");
                Yaz(iniYolu, ini.ToString());
                log("Startup config written: " + iniYolu);
            }
            catch (Exception e)
            {
                log("ERROR writing config files: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Label used only in log text, e.g. 2 gives "Medium (1%)".
        /// </summary>
        public static string RiskAd(int r)
        {
            switch (r) { case 1: return "Low (0.5%)"; case 2: return "Medium (1%)"; case 3: return "High (2%)"; default: return "Let the robot decide"; }
        }

        // ============================================================
        // Allows WebRequest to the payment hosts by writing WebRequest / WebRequestUrl
        // into the config\common.ini [Experts] section; touches no other keys.
        // Returns true on success.
        // ============================================================
        private static string[] IzinliUrller = new string[] {
            WorkerUrl,          // Web Request host
            EskiWorkerUrl       // previous host
        };

        /// <summary>
        /// Keeps the file's detected encoding and BOM when writing back. The .bak is made only if
        /// none exists yet, so it holds the first copy seen. Inside the first [Experts] section it
        /// sets WebRequest=1 and merges IzinliUrller into WebRequestUrl, leaving other lines as
        /// they were. A missing file starts from empty text in UTF-16 LE with BOM.
        /// </summary>
        public static bool WebRequestIzni(Terminal t, Action<string> log)
        {
            try
            {
                string yol = Path.Combine(t.DataDir, @"config\common.ini");

                // read as text (with BOM detection), remember encoding; write back in the same encoding
                Encoding enc = new UnicodeEncoding(false, true); // default UTF-16 LE + BOM
                string icerik = "";
                if (File.Exists(yol))
                {
                    byte[] ham = File.ReadAllBytes(yol);
                    int atla = 0;
                    if (ham.Length >= 2 && ham[0] == 0xFF && ham[1] == 0xFE) { enc = new UnicodeEncoding(false, true); atla = 2; }
                    else if (ham.Length >= 2 && ham[0] == 0xFE && ham[1] == 0xFF) { enc = new UnicodeEncoding(true, true); atla = 2; }
                    else if (ham.Length >= 3 && ham[0] == 0xEF && ham[1] == 0xBB && ham[2] == 0xBF) { enc = new UTF8Encoding(true); atla = 3; }
                    else if (ham.Length >= 4 && ham[1] == 0 && ham[3] == 0) { enc = new UnicodeEncoding(false, false); }
                    else enc = Encoding.Default;
                    // Skipping the BOM bytes keeps U+FEFF out of the text, and the preamble is
                    // added back on write. BOM-less UTF-16 gets an encoding without a preamble, so
                    // it is written back without one.
                    icerik = enc.GetString(ham, atla, ham.Length - atla);
                    string yedek = yol + ".bak";
                    if (!File.Exists(yedek)) File.Copy(yol, yedek);
                }

                // Converts CRLF to LF before splitting, so lone CRs stay inside lines. Dropping
                // the empty last element from the trailing newline keeps each run from adding a
                // blank line.
                List<string> satirlar = new List<string>(icerik.Replace("\r\n", "\n").Split('\n'));
                if (satirlar.Count > 0 && satirlar[satirlar.Count - 1].Length == 0) satirlar.RemoveAt(satirlar.Count - 1);

                // [Experts] section: from its header line to just before the next [...] header
                int baslik = -1, bitis = satirlar.Count;
                // The first header equal to [Experts], ignoring case, opens the section, and the
                // next header after it closes it. If nothing follows, bitis stays at Count, and
                // any later duplicate [Experts] section is left alone.
                for (int i = 0; i < satirlar.Count; i++)
                {
                    string s = satirlar[i].Trim();
                    if (s.StartsWith("[") && s.EndsWith("]"))
                    {
                        if (baslik >= 0) { bitis = i; break; }
                        if (string.Equals(s, "[Experts]", StringComparison.OrdinalIgnoreCase)) baslik = i;
                    }
                }
                // With no section, an empty one is appended at the end of the file.
                if (baslik < 0)
                {
                    satirlar.Add("[Experts]");
                    baslik = satirlar.Count - 1;
                    bitis = satirlar.Count;
                }

                int izinIdx = -1, urlIdx = -1;
                // If a key repeats within the section, the last occurrence is the one rewritten.
                for (int i = baslik + 1; i < bitis; i++)
                {
                    string b = satirlar[i].TrimStart();
                    if (b.StartsWith("WebRequestUrl=", StringComparison.OrdinalIgnoreCase)) urlIdx = i;
                    else if (b.StartsWith("WebRequest=", StringComparison.OrdinalIgnoreCase)) izinIdx = i;
                }

                // URL list: keep existing entries, append any missing allowed ones
                List<string> urller = new List<string>();
                if (urlIdx >= 0)
                {
                    // The value after the first '=' is split on ';', and empty entries are
                    // dropped.
                    string deger = satirlar[urlIdx].Substring(satirlar[urlIdx].IndexOf('=') + 1);
                    foreach (string p in deger.Split(';'))
                    {
                        string u = p.Trim();
                        if (u.Length > 0) urller.Add(u);
                    }
                }
                foreach (string izinli in IzinliUrller)
                {
                    bool var = false;
                    foreach (string u in urller)
                        if (string.Equals(u.TrimEnd('/'), izinli, StringComparison.OrdinalIgnoreCase)) { var = true; break; }
                    if (!var) urller.Add(izinli);
                }
                string satirUrl = "WebRequestUrl=" + string.Join(";", urller.ToArray());

                // The URL line goes in at bitis before WebRequest=1 goes in at baslik+1. Reversing
                // the order would shift the section end by one and place the URL line above the
                // section's last line.
                if (urlIdx >= 0) satirlar[urlIdx] = satirUrl; else satirlar.Insert(bitis, satirUrl);
                if (izinIdx >= 0) satirlar[izinIdx] = "WebRequest=1"; else satirlar.Insert(baslik + 1, "WebRequest=1");

                // Rejoined with CRLF plus a trailing newline. The preamble is prepended by hand
                // because GetBytes never emits it.
                string yeni = string.Join("\r\n", satirlar.ToArray()) + "\r\n";
                Directory.CreateDirectory(Path.GetDirectoryName(yol));
                byte[] pre = enc.GetPreamble();
                byte[] govde = enc.GetBytes(yeni);
                byte[] cikti = new byte[pre.Length + govde.Length];
                Buffer.BlockCopy(pre, 0, cikti, 0, pre.Length);
                Buffer.BlockCopy(govde, 0, cikti, pre.Length, govde.Length);
                File.WriteAllBytes(yol, cikti);

                log("WebRequest allowed automatically: " + string.Join(", ", IzinliUrller) + "  (config\\common.ini, backup common.ini.bak)");
                return true;
            }
            catch (Exception e)
            {
                log("Could not allow WebRequest automatically (" + e.Message + "). Add it by hand: Tools > Options > Expert Advisors > https://api.vendor.example");
                return false;
            }
        }

        /// <summary>
        /// /portable makes the terminal use InstallDir as its data folder, and the INI path is
        /// quoted for spaces. Test mode only logs the command. Process.Start is not awaited.
        /// </summary>
        public static void Baslat(Terminal t, string iniYolu, Action<string> log, bool sahte)
        {
            string arg = (t.Portable ? "/portable " : "") + "/config:\"" + iniYolu + "\"";
            if (sahte)
            {
                log("[TEST MODE] would start: " + t.Exe + " " + arg);
                return;
            }
            var psi = new ProcessStartInfo(t.Exe, arg);
            psi.WorkingDirectory = t.InstallDir;
            psi.UseShellExecute = false;
            Process.Start(psi);
            log("MetaTrader started with the robot attached.");
        }

        // Waits up to 20 s for MT5 to close itself normally. Never kills. Returns true if closed.
        public static bool Kapat(Terminal t, Action<string> log, bool sahte)
        {
            // Test mode reports success without checking processes.
            if (sahte) { log("[TEST MODE] would close running MetaTrader of " + t.InstallDir + " (CloseMainWindow, 20 s) - skipped."); return true; }
            List<Process> surec;
            if (!MtCalisiyor(t, out surec)) return true;
            // Asks each matching process to close through its main window, and failures are
            // ignored.
            foreach (Process p in surec)
            {
                try { p.CloseMainWindow(); } catch { }
            }
            // One 20 s deadline is shared by all the waits.
            DateTime son = DateTime.Now.AddSeconds(20);
            foreach (Process p in surec)
            {
                // Each wait gets the remaining time, but at least 100 ms. If the first process
                // takes 15 s, the second gets about 5 s.
                try { int k = (int)Math.Max(100, (son - DateTime.Now).TotalMilliseconds); p.WaitForExit(k); }
                catch { }
            }
            List<Process> kalan;
            // Scans the processes again instead of trusting WaitForExit, and returns true only
            // when no matching terminal remains.
            bool acik = MtCalisiyor(t, out kalan);
            if (acik) log("MetaTrader did not close within 20 seconds. Please close it yourself and press Install again.");
            else log("MetaTrader closed.");
            return !acik;
        }

        /// <summary>
        /// webOtomatik picks the wording of step 2, matching the result of WebRequestIzni.
        /// </summary>
        public static string SonTalimat(bool webOtomatik)
        {
            return
@"Installation finished. Last steps inside MetaTrader 5:

1. Make sure the ""Algo Trading"" button in the top toolbar is ON (green).
" + (webOtomatik ?
@"2. WebRequest permission for https://api.vendor.example: done automatically. (If the robot panel still says ""Allow WebRequest"", add it in Tools > Options > Expert Advisors.)
" : @"2. Tools > Options > Expert Advisors > tick ""Allow WebRequest for listed URL"" and add:
      https://api.vendor.example
") +
@"3. The robot only trades on a REAL account. It does nothing on demo accounts.
4. Check the robot name appears at the top-right of the XAUUSD chart with a smiling face.

Trading involves substantial risk of loss. Past performance does not guarantee future results.";
        }
    }
}
