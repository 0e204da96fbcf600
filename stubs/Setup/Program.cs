/*
 * Stand-in for the application's setup package (an Inno Setup installer), which this machine
 * lacks. It takes the switches the update helper passes, copies its payload, InterviewCopilot.exe
 * and InterviewCopilot.dll lying beside it, into the /DIR folder and writes what it did into the
 * /LOG file. Exits 0 when done, 2 when /DIR is missing and 1 when the copy fails.
 */
using System;
using System.IO;

namespace Setup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string directory = null;
            string log = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase))
                {
                    directory = arg.Substring(5).Trim('"');
                }
                else if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))
                {
                    log = arg.Substring(5).Trim('"');
                }
            }
            if (directory == null)
            {
                Console.Error.WriteLine("/DIR is missing.");
                return 2;
            }
            string source = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                Directory.CreateDirectory(directory);
                foreach (string name in new[] { "InterviewCopilot.exe", "InterviewCopilot.dll" })
                {
                    File.Copy(Path.Combine(source, name), Path.Combine(directory, name), true);
                    if (log != null)
                    {
                        File.AppendAllText(log, "copied " + name + " to " + directory + Environment.NewLine);
                    }
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Copy failed: " + error.Message);
                return 1;
            }
            return 0;
        }
    }
}
