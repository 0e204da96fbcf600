/*
 * Stand-in for the desktop application, which this machine lacks. The update helper only reads
 * the file version of InterviewCopilot.exe and InterviewCopilot.dll and starts the exe again.
 * Started, the exe appends its file version to started.txt in its working directory, so that a
 * restart can be seen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace InterviewCopilot
{
    internal static class Program
    {
        private static void Main()
        {
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "started.txt"), version + Environment.NewLine);
        }
    }
}
