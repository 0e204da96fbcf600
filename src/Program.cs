/*
 * Finishes an update handed over by a running copy of the application: `Main` validates the
 * arguments, hashes the setup package, optionally signals a named event, waits for the parent
 * process to exit, hashes the package again, runs setup silently, checks the installed file
 * versions and then restarts the application. The static `_stage` field is set before each phase;
 * every log line carries it, and the catch block uses it to pick the warning text. Logging works
 * only after `InitializeLog` runs, because `Log` does nothing while `_logPath` is null. `Main`
 * returns 0 on success, 11 when the parent does not exit in time, and 1 for every thrown failure.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace InterviewCopilot.UpdateHelper
{
    internal static class Program
    {
        /// <summary>
        /// Change this before each phase. `Log` writes it into every line, and the switch in
        /// `Main`'s catch maps it to a message, so a new stage string needs a matching case.
        /// </summary>
        private static string _stage = "initializing";
        /// <summary>
        /// Stays null if `InitializeLog` throws. `Log` then skips all writes, and the failure
        /// warning says no log could be created.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Shares the main log's base name, so both logs of one run sit side by side. Setup
        /// receives it through `/LOG`.
        /// </summary>
        private static string _setupLogPath;

        [STAThread]
        private static int Main(string[] args)
        {
            // Declared outside the try so the catch can tell whether parsing finished. It stays
            // null if `InitializeLog` or `ParseArguments` throws, and then no restart of the old
            // application is attempted.
            Options options = null;
            try
            {
                InitializeLog();
                options = ParseArguments(args);
                Log("helper_started expected_version=" + options.ExpectedVersion +
                    " parent_pid=" + options.ParentPid.ToString(CultureInfo.InvariantCulture) +
                    " install_directory=" + options.InstallDirectory);
                _stage = "verifying_download";
                // The first check runs before the caller is signalled, so the caller is told the
                // helper is ready only for a package that matches.
                VerifyInstallerHash(options.Installer, options.ExpectedSha256);
                Log("installer_sha256_verified");
                _stage = "ready";
                // The event is optional. `OpenExisting` throws when no event of that name exists,
                // and that failure is reported under the "ready" stage.
                if (!string.IsNullOrEmpty(options.ReadyEvent))
                {
                    using (var readyEvent = EventWaitHandle.OpenExisting(options.ReadyEvent))
                    {
                        if (!readyEvent.Set())
                        {
                            throw new IOException("Cannot signal the native update caller.");
                        }
                    }
                    Log("native_ready_signaled");
                }
                _stage = "waiting_parent";
                Log("waiting_for_parent_exit");
                // A false result means only a 180-second timeout. The method returns 11 directly,
                // without going through the catch, so nothing is installed and the old application
                // is not restarted.
                if (!WaitForParent(options.ParentPid))
                {
                    Log("parent_exit_timeout timeout_seconds=180 installer_not_started=true");
                    Warn("程序尚未完全退出，更新没有开始。请关闭软件后重试，当前程序和安装包均已保留。");
                    return 11;
                }

                // The hash is computed again because the package could have changed while the
                // helper waited. The stage goes back to "verifying_download", so a mismatch here
                // is reported as a package failure.
                _stage = "verifying_download";
                VerifyInstallerHash(options.Installer, options.ExpectedSha256);
                Log("installer_sha256_reverified_after_parent_exit");

                _stage = "installing";
                // `UseShellExecute` is false so a `Process` with a readable `ExitCode` is
                // returned. The switches request a silent run without reboot prompts, plus a
                // target directory and a setup log. The paths are wrapped in quotes, which
                // `FullPath`'s ban on quote characters keeps intact.
                var startInfo = new ProcessStartInfo(options.Installer)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NORESTARTAPPLICATIONS " +
                        "/DIR=" + QuotePath(options.InstallDirectory) +
                        " /LOG=" + QuotePath(_setupLogPath)
                };
                Log("installer_started setup_log=" + _setupLogPath);
                int code;
                using (Process installer = Process.Start(startInfo))
                {
                    if (installer == null)
                    {
                        throw new IOException("Installer could not be started.");
                    }
                    // Waits with no timeout for setup to finish.
                    installer.WaitForExit();
                    code = installer.ExitCode;
                }
                Log("installer_exit code=" + code.ToString(CultureInfo.InvariantCulture));
                // Any nonzero exit code counts as a failed install.
                if (code != 0)
                {
                    throw new IOException("Installer did not finish successfully.");
                }

                _stage = "verifying_installation";
                VerifyInstallationVersion(options.Application, options.InstallDirectory, options.ExpectedVersion);

                _stage = "restarting";
                StartApplication(options.Application);
                Log("application_restart_requested verified_update=true");
                // The package is deleted only after the restart request. A failed delete is logged
                // but still returns 0.
                try
                {
                    File.Delete(options.Installer);
                }
                catch (Exception error)
                {
                    LogFailure("installer_cleanup_failed", error);
                }
                return 0;
            }
            catch (Exception error)
            {
                // Nothing in this path deletes the installer, which is why the log label says it
                // was retained.
                LogFailure("update_failed installer_retained=true", error);
                string message;
                switch (_stage)
                {
                    case "initializing":
                        message = "更新准备失败，安装没有开始。";
                        break;
                    case "verifying_download":
                        message = "安装包校验失败，安装没有开始。";
                        break;
                    case "ready":
                        message = "更新程序未能与客户端建立启动确认，安装没有开始。";
                        break;
                    case "waiting_parent":
                        message = "程序未能完成退出，安装没有开始。";
                        break;
                    case "installing":
                        message = "安装程序没有成功完成。";
                        break;
                    case "verifying_installation":
                        message = "安装后的版本核验未通过，更新尚未确认完成。";
                        break;
                    case "restarting":
                        message = "新版已通过版本核验，但重新打开程序失败。";
                        break;
                    default:
                        message = "更新没有完成。";
                        break;
                }
                Warn(message + "安装包已保留。" + (_logPath == null ? "更新日志无法创建。" : "更新日志：" + _logPath));
                // The old application is restarted only when the parent is confirmed gone and its
                // executable still exists. `IsParentAlive` answers true when unsure, which avoids
                // starting a second copy.
                if (options != null && !IsParentAlive(options.ParentPid) && File.Exists(options.Application))
                {
                    try
                    {
                        StartApplication(options.Application);
                        Log("existing_application_restart_requested");
                    }
                    catch (Exception restartError)
                    {
                        LogFailure("application_restart_failed", restartError);
                    }
                }
                return 1;
            }
        }

        /// <summary>
        /// Arguments come as name/value pairs. Twelve items are the six required pairs, and
        /// fourteen add `--ready-event`. Because duplicates are rejected, fourteen items must
        /// contain all seven distinct names.
        /// </summary>
        internal static Options ParseArguments(string[] args)
        {
            if (args == null || (args.Length != 12 && args.Length != 14))
            {
                throw new ArgumentException("Expected six update arguments and an optional ready event.");
            }
            // Ordinal comparison makes the argument names case-sensitive.
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            // The first six names are the required ones, and the check loop below relies on that
            // order.
            string[] names =
            {
                "--parent-pid", "--installer", "--install-dir", "--application",
                "--expected-version", "--expected-sha256", "--ready-event"
            };
            // The length check guarantees an even count, so `args[i + 1]` always exists.
            for (int i = 0; i < args.Length; i += 2)
            {
                if (Array.IndexOf(names, args[i]) < 0 || values.ContainsKey(args[i]) ||
                    string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    throw new ArgumentException("Unknown, duplicate, or empty update argument.");
                }
                values.Add(args[i], args[i + 1]);
            }
            for (int i = 0; i < 6; i++)
            {
                if (!values.ContainsKey(names[i]))
                {
                    throw new ArgumentException("A required update argument is missing.");
                }
            }
            var options = new Options();
            // `NumberStyles.None` rejects signs and whitespace, so "+42" and " 42" both fail. The
            // helper's own PID is rejected as well.
            if (!int.TryParse(values["--parent-pid"], NumberStyles.None,
                    CultureInfo.InvariantCulture, out options.ParentPid) ||
                options.ParentPid <= 0 || options.ParentPid == Process.GetCurrentProcess().Id)
            {
                throw new ArgumentException("Parent process ID is invalid.");
            }
            string version = values["--expected-version"];
            if (!Regex.IsMatch(version, "^\\d+\\.\\d+\\.\\d+$", RegexOptions.CultureInvariant))
            {
                throw new ArgumentException("Expected release version is invalid.");
            }
            // Round-tripping through `Version` normalizes leading zeros, turning "01.02.003" into
            // "1.2.3", which matches the format `ReadReleaseVersion` produces. A part too large
            // for an int throws.
            options.ExpectedVersion = new Version(version).ToString(3);
            options.ExpectedSha256 = values["--expected-sha256"];
            if (!Regex.IsMatch(options.ExpectedSha256, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant))
            {
                throw new ArgumentException("Expected installer SHA256 is invalid.");
            }
            options.Installer = FullPath(values["--installer"]);
            // Trailing separators are trimmed so the value compares equal to `GetDirectoryName` of
            // the application. For example, "C:\App\" becomes "C:\App".
            options.InstallDirectory = FullPath(values["--install-dir"]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            options.Application = FullPath(values["--application"]);
            // The application must have that exact file name, ignoring case, and must sit directly
            // inside the install directory.
            if (!string.Equals(Path.GetFileName(options.Application), "InterviewCopilot.exe", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Path.GetDirectoryName(options.Application), options.InstallDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Application and installation directories do not match.");
            }
            if (!File.Exists(options.Installer) || !File.Exists(options.Application))
            {
                throw new FileNotFoundException("Installer or existing application is missing.");
            }
            string readyEvent;
            if (values.TryGetValue("--ready-event", out readyEvent))
            {
                Guid eventId;
                // The name must be the fixed prefix followed by text that `Guid.TryParse` accepts.
                if (!readyEvent.StartsWith(@"Local\InterviewCopilot.UpdateReady.", StringComparison.Ordinal) ||
                        !Guid.TryParse(readyEvent.Substring(@"Local\InterviewCopilot.UpdateReady.".Length), out eventId))
                {
                    throw new ArgumentException("Native ready event name is invalid.");
                }
                options.ReadyEvent = readyEvent;
            }
            return options;
        }

        /// <summary>
        /// Rejects paths that are not rooted and paths containing a double quote, since `QuotePath`
        /// later wraps paths in quotes without escaping. `GetFullPath` resolves segments such as
        /// "..", so "C:\A\..\B" becomes "C:\B".
        /// </summary>
        private static string FullPath(string path)
        {
            if (!Path.IsPathRooted(path) || path.IndexOf('"') >= 0)
            {
                throw new ArgumentException("Update paths must be absolute file system paths.");
            }
            return Path.GetFullPath(path);
        }

        internal static string ReadReleaseVersion(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Updated application file is missing.");
            }
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (string.IsNullOrWhiteSpace(info.FileVersion))
            {
                throw new InvalidDataException("Updated application version is missing.");
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
                info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }

        /// <summary>
        /// Both the executable and InterviewCopilot.dll must equal the expected version. Both
        /// values are logged before the comparison, so a mismatch is visible in the log.
        /// </summary>
        internal static void VerifyInstallationVersion(string application, string installDirectory, string expectedVersion)
        {
            string exeVersion = ReadReleaseVersion(application);
            string dllVersion = ReadReleaseVersion(Path.Combine(installDirectory, "InterviewCopilot.dll"));
            Log("installed_exe_version=" + exeVersion +
                " installed_dll_version=" + dllVersion +
                " expected_version=" + expectedVersion);
            if (!string.Equals(exeVersion, expectedVersion, StringComparison.Ordinal) ||
                !string.Equals(dllVersion, expectedVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Installed application version does not match the verified release.");
            }
        }

        /// <summary>
        /// The file is opened with `FileShare.Read`, so other processes cannot write to it during
        /// hashing. The expected value is validated after hashing, which means a missing file
        /// surfaces first as `FileNotFoundException`.
        /// </summary>
        internal static void VerifyInstallerHash(string path, string expectedSha256)
        {
            byte[] actualHash;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha256 = SHA256.Create())
            {
                actualHash = sha256.ComputeHash(stream);
            }
            if (expectedSha256 == null ||
                !Regex.IsMatch(expectedSha256, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant))
            {
                throw new InvalidDataException("Expected installer SHA256 is invalid.");
            }
            // XOR results for all 32 bytes are ORed together, so the loop always visits every
            // byte. Any mismatch leaves the total nonzero. `HexNumber` parsing accepts either
            // case: "ab" and "AB" both give 171.
            int different = 0;
            for (int i = 0; i < actualHash.Length; i++)
            {
                different |= actualHash[i] ^ byte.Parse(expectedSha256.Substring(i * 2, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            if (different != 0)
            {
                throw new InvalidDataException("Installer SHA256 does not match the verified release.");
            }
        }

        /// <summary>
        /// Returns true when the parent exits within 180000 ms, or when `GetProcessById` throws
        /// `ArgumentException` because no such process exists. Other exceptions propagate to
        /// `Main`'s catch under the "waiting_parent" stage.
        /// </summary>
        private static bool WaitForParent(int parentPid)
        {
            try
            {
                using (Process parent = Process.GetProcessById(parentPid))
                {
                    return parent.WaitForExit(180000);
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns false only when the process cannot be found. Any other error is treated as
        /// "alive".
        /// </summary>
        private static bool IsParentAlive(int parentPid)
        {
            try
            {
                using (Process parent = Process.GetProcessById(parentPid))
                {
                    return !parent.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        private static string QuotePath(string path)
        {
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Starts the application through the shell with its own folder as the working directory.
        /// It does not wait for the application; the returned `Process` is disposed right away.
        /// </summary>
        private static void StartApplication(string path)
        {
            var startInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)
            };
            using (Process started = Process.Start(startInfo))
            {
                if (started == null)
                {
                    throw new IOException("Application could not be started.");
                }
            }
        }

        /// <summary>
        /// The file name combines a UTC timestamp with the helper's PID, so two helpers started in
        /// the same second still get separate files. The log is created empty with a UTF-8 byte
        /// order mark. Any exception here reaches `Main` with `_logPath` still null.
        /// </summary>
        private static void InitializeLog()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Interview Copilot", "logs");
            Directory.CreateDirectory(directory);
            string name = "update-" +
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                "-" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            string path = Path.Combine(directory, name + ".log");
            File.WriteAllText(path, "", new UTF8Encoding(true));
            _logPath = path;
            _setupLogPath = Path.Combine(directory, name + ".setup.log");
        }

        /// <summary>
        /// Each line starts with a round-trip ("o") UTC timestamp followed by the current stage.
        /// Write errors are swallowed so that logging never aborts an update.
        /// </summary>
        private static void Log(string message)
        {
            if (_logPath == null)
            {
                return;
            }
            try
            {
                File.AppendAllText(_logPath,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) +
                    " stage=" + _stage + " " + message + Environment.NewLine,
                    new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records only the exception type and HResult, not the message. For example, HResult
        /// -2147024894 is written as "0x80070002". The line also goes to standard error, and errors
        /// writing there are ignored.
        /// </summary>
        private static void LogFailure(string message, Exception error)
        {
            string detail = message + " type=" + error.GetType().Name +
                " hresult=0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
            Log(detail);
            try
            {
                Console.Error.WriteLine(detail);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The message box is modal, so `Main` continues only after the user dismisses it. A
        /// failure to show the box is ignored.
        /// </summary>
        private static void Warn(string message)
        {
            try
            {
                MessageBox.Show(message, "Interview Copilot 更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Filled only by `ParseArguments`. `ReadyEvent` stays null when no event argument is
        /// given.
        /// </summary>
        internal sealed class Options
        {
            internal int ParentPid;
            internal string Installer;
            internal string InstallDirectory;
            internal string Application;
            internal string ExpectedVersion;
            internal string ExpectedSha256;
            internal string ReadyEvent;
        }
    }
}
