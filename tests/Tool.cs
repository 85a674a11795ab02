namespace Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// The built tool, run as a user runs it.
    /// </summary>
    public static class Tool
    {
        public static (int Code, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Uploadfile.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process tool = Process.Start(start);
            string output = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();
            return (tool.ExitCode, output);
        }
    }
}
