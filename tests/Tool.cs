/*
 * Runs the built tool as a separate dotnet process and sets up the pty pair the tests talk over.
 * Line links /tmp/ttyMB0 to /tmp/ttyMB1 through socat and serves the device on the far end from a
 * background thread. Tests point the tool at the near end.
 */
namespace Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// The built tool, run as a user runs it, with the modem-lines shim preloaded.
    /// </summary>
    public static class Tool
    {
        static readonly string Shim = Path.Combine(AppContext.BaseDirectory, "modemlines.so");

        static Tool()
        {
            string source = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/modemlines.c");
            // The static constructor waits for gcc, so the library exists before the first Run
            // preloads it.
            Process.Start("gcc", new[] { "-shared", "-fPIC", "-o", Shim, source, "-ldl" }).WaitForExit();
        }

        public static (int Code, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Uploadfile.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["LD_PRELOAD"] = Shim;
            using Process tool = Process.Start(start);
            // Reading stdout to its end before waiting stops a child that fills the pipe from
            // blocking.
            string output = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();
            return (tool.ExitCode, output);
        }
    }

    /// <summary>
    /// The socat line, with the device stand-in serving its far end from this process.
    /// </summary>
    public sealed class Line : IDisposable
    {
        public const string Port = "/tmp/ttyMB0";
        public static readonly string Output = Path.Combine(AppContext.BaseDirectory, "upload.bin");
        public readonly Device.Device Device = new Device.Device(1, 4096, 64, "tests", Output);
        readonly Process socat;

        public Line()
        {
            // Stale links from an earlier run are removed so that the wait below sees only the new
            // one.
            File.Delete(Port);
            File.Delete("/tmp/ttyMB1");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link=/tmp/ttyMB1");
            while (File.Exists("/tmp/ttyMB1") == false)
                Thread.Sleep(100);
            // A background thread does not keep the test process alive.
            new Thread(() => Device.Serve("/tmp/ttyMB1")) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            socat.Kill();
        }
    }
}
