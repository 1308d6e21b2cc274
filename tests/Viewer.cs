using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs the viewer stand-in (stubs/omapviewer.c) in a window folder of its own and reads the
/// line it prints for each message it receives.
/// </summary>
public sealed class Viewer : IDisposable
{
    public class Msg
    {
        public int App, Cmd;
        public byte[] Data;
    }

    readonly string dir = Path.Combine(Path.GetTempPath(), "omapwin-" + Guid.NewGuid().ToString("N"));
    Process proc;

    public Viewer()
    {
        Environment.SetEnvironmentVariable("OMAP_WIN_DIR", dir);
        Start(621);
    }

    public void Start(int version)
    {
        Stop();
        proc = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "omapviewer"), version.ToString())
            { UseShellExecute = false, RedirectStandardOutput = true });
        proc.StandardOutput.ReadLine(); // listening
    }

    public void Stop()
    {
        if (proc == null) return;
        proc.Kill();
        proc.WaitForExit();
        proc = null;
    }

    /// <summary>The messages received up to and including the next one with command cmd.</summary>
    public List<Msg> Until(int cmd)
    {
        List<Msg> seen = new List<Msg>();
        do
        {
            // app A cmd C bytes N: hh hh ...
            string[] f = proc.StandardOutput.ReadLine().Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
            seen.Add(new Msg { App = int.Parse(f[1]), Cmd = int.Parse(f[3]), Data = f.Skip(6).Select(h => Convert.ToByte(h, 16)).ToArray() });
        } while (seen[seen.Count - 1].Cmd != cmd);
        return seen;
    }

    public byte[] Next(int cmd)
    {
        return Until(cmd).Last().Data;
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(dir, true);
    }
}
