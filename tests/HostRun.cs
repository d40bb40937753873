/*
 * Starts the built host as a dotnet child process pointed at a plugins folder, feeds it a script
 * on standard input and returns everything it printed, standard output then standard error. The
 * repository root is found once by walking up from the test binary to the folder holding
 * Plugins.slnx. The builders make throwaway plugin folders and minimal PNG and WAV files to place
 * in them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

// Runs the host on a script, as a user does from the README, and returns what it printed.
static class HostRun
{
    public static readonly string Root = FindRoot();
    public static string PluginsDir => Path.Combine(Root, "build", "plugins");

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Plugins.slnx"))) dir = dir.Parent;
        // No ancestor holding Plugins.slnx throws here; as Root is a static field, the error
        // surfaces when HostRun is first used.
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }

    public static string Run(string script, string plugins = null)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(Root, "build", "host", "Host.dll"));
        psi.ArgumentList.Add("--plugins");
        psi.ArgumentList.Add(plugins ?? PluginsDir);
        using var p = Process.Start(psi);
        // Both pipes are drained asynchronously before the script is written, so a host filling
        // its output or error buffer cannot block while the test is still writing.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(script.Replace("\r", ""));
        // Closing standard input marks the end of the script.
        p.StandardInput.Close();
        // Two minutes at most; Kill(true) ends the whole process tree.
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("host did not finish"); }
        // Error text follows all output, so its position relative to the output lines is lost.
        return output.Result + err.Result;
    }

    // A copy of the plugins folder, less the named plugins, with extra files beside the DLLs.
    public static string Plugins(string[] without = null, params (string name, byte[] data)[] files)
    {
        // A fresh temp folder per call, left in place afterwards.
        string dir = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Only DLLs are copied; without holds names with no extension, such as BlueReaperTicker.
        foreach (string dll in Directory.GetFiles(PluginsDir, "*.dll"))
            if (without == null || !without.Contains(Path.GetFileNameWithoutExtension(dll)))
                File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)));
        foreach (var (name, data) in files) File.WriteAllBytes(Path.Combine(dir, name), data);
        return dir;
    }

    // A PNG header of the given size (the host reads no more of it).
    public static byte[] Png(int width, int height)
    {
        // Width and height go big-endian at bytes 16 and 20; the bytes after 25 stay zero.
        var b = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        BigEndian(b, 16, width);
        BigEndian(b, 20, height);
        b[24] = 8;
        b[25] = 6;
        return b;
    }

    static void BigEndian(byte[] b, int at, int v)
    {
        // Most significant byte first: 300 becomes 00 00 01 2C.
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    // A silent 16-bit mono WAV of the given length.
    public static byte[] Wav(float seconds, int rate = 8000)
    {
        // Two bytes per sample, with the sample count truncated: 0.2 s at 8000 Hz gives 1600
        // samples, so 3200 bytes.
        int data = (int)(seconds * rate) * 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts the file less its first 8 bytes: the 36 header bytes after it plus
        // the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate is rate × 2 and block align is 2, matching one 16-bit channel.
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
        w.Flush();
        return ms.ToArray();
    }
}
