/*
 * Locates an ffmpeg.exe and runs it as a hidden child process for reading and writing WebP. Tool
 * searches the application folder, then the user's WinGet Links folder, then each PATH entry, and
 * returns null if none has the file. Available and Run call it on every use, so nothing is cached.
 * Quote and Tmp build Run's argument strings and scratch paths.
 */
using System;
using System.Diagnostics;
using System.IO;

/// <summary>Aiuto per WebP via ffmpeg (se presente): lettura e scrittura animazione.</summary>
internal static class Ffm
{
    public static string Tool()
    {
        // 1) stessa cartella dell'app (portabile)
        string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(local)) return local;
        // 2) installazione winget classica (alias nel PATH utente)
        string links = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "ffmpeg.exe");
        if (File.Exists(links)) return links;
        // 3) cerca nel PATH
        string[] paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';');
        foreach (string p in paths)
        {
            // Path.Combine throws on a malformed PATH entry; the catch skips that entry and moves
            // to the next one.
            try { string f = Path.Combine(p.Trim(), "ffmpeg.exe"); if (File.Exists(f)) return f; } catch { }
        }
        return null;
    }

    public static bool Available { get { return Tool() != null; } }

    public static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

    public static void Run(string args)
    {
        string exe = Tool();
        if (exe == null) throw new Exception("Per i file WebP serve ffmpeg (ffmpeg.exe): mettilo nella cartella del programma o installalo.");
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
        Process p = Process.Start(psi);
        using (p)
        {
            // Stdout is drained asynchronously while stderr is read to the end, so neither
            // redirected pipe can fill and stall ffmpeg.
            p.StandardOutput.ReadToEndAsync();
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Only the last 400 characters of stderr go into the message.
            if (p.ExitCode != 0) throw new Exception("ffmpeg non ha completato l'operazione.\n" + err.Substring(Math.Max(0, err.Length - 400)));
        }
    }

    public static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "npe_" + Guid.NewGuid().ToString("N") + ext); }
}
