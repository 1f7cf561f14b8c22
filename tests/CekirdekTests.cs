/*
 * Unit tests for the Cekirdek helpers. Each test builds its own fixture under a fresh folder from
 * Ortak.Gecici, so no test sees another's files. They cover reading origin.txt in several
 * encodings, finding terminal data folders under a root, ranking symbol folders found under bases,
 * mapping a package word to a robot file, editing common.ini for web request permission, and
 * recognising a chosen folder as an installed or portable terminal. The assertions pin exact
 * strings and byte prefixes, so any change to trimming, line endings or encoding in the helpers
 * shows up here.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace NorroDex.Tests
{
    public class CekirdekTests
    {
        [Fact]
        public void OriginOku_ReadsEveryEncodingMetaTraderWrites()
        {
            string d = Ortak.Gecici(), f = Path.Combine(d, "origin.txt");
            // Each entry pairs a label with raw bytes. The forms cover input with and without a
            // preamble, both UTF-16 byte orders, surrounding spaces, a leading blank line and a
            // later extra line, and no trailing newline. Every form must yield the same path,
            // trimmed and taken from the first non-blank line.
            var bicimler = new Dictionary<string, byte[]>
            {
                { "utf16le-bom", Bom(Encoding.Unicode, "\r\nC:\\MT5\r\nx") },
                { "utf16be-bom", Bom(Encoding.BigEndianUnicode, "C:\\MT5\r\n") },
                { "utf8-bom", Bom(Encoding.UTF8, "  C:\\MT5  \n") },
                { "utf16le", Encoding.Unicode.GetBytes("C:\\MT5") },
                { "plain", Encoding.ASCII.GetBytes("C:\\MT5\n") },
            };
            foreach (var b in bicimler)
            {
                File.WriteAllBytes(f, b.Value);
                // The dictionary key is the failure message, so a broken case names its encoding.
                Assert.True(Cekirdek.OriginOku(f) == "C:\\MT5", b.Key);
            }
            // A file holding only blank lines after the preamble must give an empty string, not
            // null or an exception.
            File.WriteAllBytes(f, Bom(Encoding.Unicode, "\r\n\r\n"));
            Assert.Equal("", Cekirdek.OriginOku(f));
        }

        /// <summary>
        /// Prepends the encoding's preamble, because GetBytes alone never writes one; the plain
        /// utf16le case relies on that to test input without a preamble.
        /// </summary>
        private static byte[] Bom(Encoding e, string s)
        {
            var b = new List<byte>(e.GetPreamble());
            b.AddRange(e.GetBytes(s));
            return b.ToArray();
        }

        [Fact]
        public void Bul_SkipsFoldersWithoutUsableOrigin()
        {
            string kok = Ortak.Gecici();
            // An empty root must yield an empty list rather than throw.
            Assert.Empty(Cekirdek.Bul(kok));
            // Common has no origin.txt and BOS has only a blank one, so both must be skipped. That
            // leaves ABC as the single result, with its folder name as Hash and the trimmed first
            // line as InstallDir.
            Directory.CreateDirectory(Path.Combine(kok, "Terminal/Common/Files"));
            Directory.CreateDirectory(Path.Combine(kok, "Terminal/BOS"));
            File.WriteAllText(Path.Combine(kok, "Terminal/BOS/origin.txt"), "\r\n");
            Directory.CreateDirectory(Path.Combine(kok, "Terminal/ABC"));
            File.WriteAllText(Path.Combine(kok, "Terminal/ABC/origin.txt"), "/opt/MT5\r\n");
            List<Terminal> liste = Cekirdek.Bul(kok);
            Assert.Single(liste);
            Assert.Equal("ABC", liste[0].Hash);
            Assert.Equal("/opt/MT5", liste[0].InstallDir);
            Assert.Equal(Path.Combine(kok, "Terminal/ABC"), liste[0].DataDir);
        }

        [Fact]
        public void SembolAdaylari_PreferredNamesFirstThenDiscoveryOrder()
        {
            string d = Ortak.Gecici();
            // These are six symbol folders under two servers, and XAUUSD appears under both A and
            // B.
            foreach (string s in new[] { "A/history/GOLD", "A/history/EURUSD", "A/history/XAUUSD.r", "B/history/XAUUSD", "B/history/Gold.pro", "B/history/XAUUSDm" })
                Directory.CreateDirectory(Path.Combine(d, "bases", s));
            List<string> adaylar = Cekirdek.SembolAdaylari(new Terminal { DataDir = d });
            // The first three must be exact preferred names in this order; the rest may come in
            // any order, which is why the next assert sorts first.
            Assert.Equal(new[] { "XAUUSDm", "XAUUSD", "GOLD" }, adaylar.GetRange(0, 3));
            adaylar.Sort(System.StringComparer.Ordinal);
            // EURUSD is absent, so only gold-like names become candidates, and the duplicate
            // XAUUSD is listed once.
            Assert.Equal(new[] { "GOLD", "Gold.pro", "XAUUSD", "XAUUSD.r", "XAUUSDm" }, adaylar);
            // A data folder with no bases folder gives an empty list.
            Assert.Empty(Cekirdek.SembolAdaylari(new Terminal { DataDir = Ortak.Gecici() }));
        }

        [Fact]
        public void PaketAd_AndRobotKaynak_NameThePackageFile()
        {
            // Matching ignores case and returns the capitalised package name; an unknown word
            // gives null.
            Assert.Equal("Pro", Cekirdek.PaketAd("PRO"));
            Assert.Equal("Lite", Cekirdek.PaketAd("lite"));
            Assert.Null(Cekirdek.PaketAd("gold"));
            string d = Ortak.Gecici();
            File.WriteAllText(Path.Combine(d, "EVROMEX_Robot_Pro.ex5"), "");
            // A robot file in the given folder wins. Plus has no file there, so its path falls
            // back to Ortak.Robot.
            Assert.Equal(Path.Combine(d, "EVROMEX_Robot_Pro.ex5"), Cekirdek.RobotKaynak("Pro", d));
            Assert.Equal(Path.Combine(Ortak.Robot, "EVROMEX_Robot_Plus.ex5"), Cekirdek.RobotKaynak("Plus", d));
            // A name that is not a package gives null rather than a path.
            Assert.Null(Cekirdek.RobotKaynak("Gold", d));
        }

        [Fact]
        public void WebRequestIzni_EditsOnlyItsKeysOnceAndKeepsTheEncoding()
        {
            var t = new Terminal { DataDir = Ortak.Gecici() };
            string yol = Path.Combine(t.DataDir, "config/common.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            // The existing file has LF endings, a UTF-8 preamble and an allow-list that already
            // holds one of the two required URLs.
            File.WriteAllText(yol, "[Common]\nLogin=1\n[Experts]\nEnabled=1\nWebRequestUrl=https://x.example;https://api.vendor.example/\n[Charts]\nMax=5\n", new UTF8Encoding(true));
            // Called twice to show the edit is idempotent: the second call must add nothing.
            Assert.True(Cekirdek.WebRequestIzni(t, s => { }));
            Assert.True(Cekirdek.WebRequestIzni(t, s => { }));
            // Only the Experts section changes. WebRequest=1 goes to the top of the section, the
            // missing URL is appended after the existing ones with a semicolon, the other sections
            // stay as they were, and every line ends in CRLF.
            Assert.Equal("[Common]\r\nLogin=1\r\n[Experts]\r\nWebRequest=1\r\nEnabled=1\r\n" +
                "WebRequestUrl=https://x.example;https://api.vendor.example/;https://api-old.vendor.example\r\n[Charts]\r\nMax=5\r\n",
                File.ReadAllText(yol));
            // The UTF-8 preamble the file was written with must survive the rewrite.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new List<byte>(File.ReadAllBytes(yol)).GetRange(0, 3));

            // With no common.ini present, a new file must be created holding only the Experts
            // section.
            t = new Terminal { DataDir = Ortak.Gecici() };
            Assert.True(Cekirdek.WebRequestIzni(t, s => { }));
            byte[] ham = File.ReadAllBytes(Path.Combine(t.DataDir, "config/common.ini"));
            // A new file is written as UTF-16 little-endian with its preamble, so the text is
            // decoded after skipping those two bytes.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { ham[0], ham[1] });
            Assert.Equal("[Experts]\r\nWebRequest=1\r\nWebRequestUrl=https://api.vendor.example;https://api-old.vendor.example\r\n",
                Encoding.Unicode.GetString(ham, 2, ham.Length - 2));
        }

        [Fact]
        public void KlasordenTerminal_AcceptsOnlyMetaTraderFolders()
        {
            string kok = Ortak.Gecici(), kur = Path.Combine(kok, "MT5");
            // Ortak.Kaydet returns the hash that KlasordenTerminal must find for kur, and the
            // trailing backslash on the next call must not stop the match.
            string hash = Ortak.Kaydet(kok, kur);
            string mq = Path.Combine(kok, "MetaQuotes");
            Assert.Equal(hash, Cekirdek.KlasordenTerminal(kur + "\\", mq).Hash);
            string tasinabilir = Path.Combine(kok, "Portable");
            // A folder with MQL5 but no registration counts as portable: its data folder is the
            // folder itself and it has no hash.
            Directory.CreateDirectory(Path.Combine(tasinabilir, "MQL5"));
            Terminal t = Cekirdek.KlasordenTerminal(tasinabilir, mq);
            Assert.True(t.Portable && t.DataDir == tasinabilir && t.Hash == null);
            // Once MQL5 exists inside the install folder, it is reported as portable even though
            // it is registered.
            Directory.CreateDirectory(Path.Combine(kur, "MQL5"));
            Assert.True(Cekirdek.KlasordenTerminal(kur, mq).Portable);
            // An executable alone, without MQL5, also marks a folder as portable.
            File.Copy(Path.Combine(kur, "terminal64.exe"), Path.Combine(tasinabilir, "terminal64.exe"));
            Directory.Delete(Path.Combine(tasinabilir, "MQL5"));
            Assert.True(Cekirdek.KlasordenTerminal(tasinabilir, mq).Portable);
            // The root has neither marker, so it is refused with null.
            Assert.Null(Cekirdek.KlasordenTerminal(kok, mq));
        }
    }
}
