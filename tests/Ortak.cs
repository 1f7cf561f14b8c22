using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorroDex.Tests
{
    internal static class Ortak
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Exe = Path.Combine(Bin, "NorroDex.exe"), Robot = Path.Combine(Bin, "robot");

        public static string Gecici()
        {
            string d = Path.Combine(Path.GetTempPath(), "norrodex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Output goes through a file, so a stand-in terminal started by the command cannot hold a pipe open.
        public static string Kabuk(string komut, out int kod)
        {
            string cikti = Path.GetTempFileName();
            using (Process p = Process.Start(new ProcessStartInfo("bash", "-c \"" + komut + " > " + cikti + " 2>&1\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                kod = p.ExitCode;
            }
            return File.ReadAllText(cikti);
        }

        public static string Sessiz(string args, out int kod)
        {
            return Kabuk("mono " + Exe + " --sessiz " + args, out kod);
        }

        // Registers a stand-in terminal installed in kur under kok/MetaQuotes and returns its hash.
        public static string Kaydet(string kok, string kur)
        {
            int kod;
            return Kabuk("bash " + Path.Combine(Bin, "stubs/mt5-kaydet.sh") + " " + kok + " " + kur, out kod).Trim();
        }

        // Command line of the running stand-in of t (null when none runs); every copy is stopped.
        public static string Durdur(Terminal t)
        {
            List<Process> sureclar;
            string satir = null;
            Cekirdek.MtCalisiyor(t, out sureclar);
            foreach (Process p in sureclar)
            {
                satir = File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ');
                p.Kill();
                p.WaitForExit(2000);
            }
            return satir;
        }

        public static string Veri(string kok, string hash, string yol)
        {
            return Path.Combine(kok, "MetaQuotes/Terminal", hash, yol);
        }
    }
}
