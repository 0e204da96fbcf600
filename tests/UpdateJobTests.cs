/*
 * Runs the built helper end to end as a Mono child process, with DISPLAY removed and XDG_DATA_HOME
 * pointed into a temporary root. Each test gets an install folder holding application 1.0.0 and a
 * package folder holding Setup.exe beside the 1.2.0 payload. A test runs the helper through Args
 * and Run, then checks the exit code, the file versions installed, the lines the restarted
 * application writes to started.txt, whether the package remains, and the stage and event words in
 * the update log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace InterviewCopilot.UpdateHelper.Tests
{
    /// <summary>
    /// Each job of the helper, started as the application starts it: a Mono process with
    /// `DISPLAY` unset and `XDG_DATA_HOME` set, driving the stand-ins that the test project
    /// builds into standins/ (the application at 1.0.0 installed, setup with 1.2.0 as payload).
    /// </summary>
    public sealed class UpdateJobTests : IDisposable
    {
        /// <summary>
        /// The folder next to the test assembly, with subfolders 1.0.0, 1.2.0 and setup.
        /// </summary>
        private static readonly string StandIns = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standins");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "helper-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string _install;
        private readonly string _installer;
        private readonly string _logs;

        public UpdateJobTests()
        {
            _install = Path.Combine(_root, "install");
            _installer = Path.Combine(_root, "package", "Setup.exe");
            // Run sets XDG_DATA_HOME to _root/data, so the helper's logs are expected here.
            _logs = Path.Combine(_root, "data", "Interview Copilot", "logs");
            CopyApplication("1.0.0", _install);
            // The 1.2.0 files go beside Setup.exe because setup copies its payload from its own
            // folder.
            CopyApplication("1.2.0", Path.GetDirectoryName(_installer));
            File.Copy(Path.Combine(StandIns, "setup", "Setup.exe"), _installer);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private static void CopyApplication(string version, string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "InterviewCopilot.exe", "InterviewCopilot.dll" })
            {
                File.Copy(Path.Combine(StandIns, version, name), Path.Combine(folder, name));
            }
        }

        /// <summary>The pid of a process that has already exited, as the parent that let go.</summary>
        private static int ExitedPid()
        {
            // The "true" command exits at once; after WaitForExit its pid names a process that has
            // ended, so the wait for the parent ends immediately.
            using (Process process = Process.Start("true"))
            {
                process.WaitForExit();
                return process.Id;
            }
        }

        /// <summary>
        /// By default the hash is computed from the real package so that verification passes; tests
        /// force failures by passing a wrong hash or version.
        /// </summary>
        private string[] Args(int parentPid, string expectedVersion = "1.2.0", string sha256 = null)
        {
            if (sha256 == null)
            {
                using (var hash = System.Security.Cryptography.SHA256.Create())
                {
                    sha256 = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(_installer))).Replace("-", "");
                }
            }
            return new[]
            {
                "--parent-pid", parentPid.ToString(), "--installer", _installer, "--install-dir", _install,
                "--application", Path.Combine(_install, "InterviewCopilot.exe"),
                "--expected-version", expectedVersion, "--expected-sha256", sha256
            };
        }

        private int Run(params string[] args)
        {
            // Each argument is wrapped in quotes so that values containing spaces reach the helper
            // as one argument.
            var startInfo = new ProcessStartInfo("mono",
                "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables.Remove("DISPLAY");
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_root, "data");
            using (Process helper = Process.Start(startInfo))
            {
                // Reading stderr to the end before waiting keeps a full pipe from blocking the
                // helper.
                helper.StandardError.ReadToEnd();
                // The helper must finish within sixty seconds, or the test fails rather than
                // hangs.
                Assert.True(helper.WaitForExit(60000), "the helper did not finish");
                return helper.ExitCode;
            }
        }

        private string Log
        {
            // Single throws unless exactly one update log, excluding the .setup.log, exists; that
            // is why the ready-event test deletes the first run's log before the second run.
            get { return File.ReadAllText(Directory.GetFiles(_logs, "update-*.log").Single(f => !f.EndsWith(".setup.log"))); }
        }

        /// <summary>The versions that the restarted application wrote, waiting a while for it.</summary>
        private string[] Restarts()
        {
            string started = Path.Combine(_install, "started.txt");
            // Polls up to 50 times at 100 ms, five seconds in all, because started.txt may appear
            // after Run returns. The extra 200 ms lets a second start show up. An empty array
            // means the application never started.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
            return File.Exists(started) ? File.ReadAllLines(started) : new string[0];
        }

        private string InstalledVersion(string name)
        {
            // FileVersion has four parts, which is why the assertions compare against 1.2.0.0.
            return FileVersionInfo.GetVersionInfo(Path.Combine(_install, name)).FileVersion;
        }

        [Fact]
        public void UpdateIsAppliedAndApplicationRestarted()
        {
            Assert.Equal(0, Run(Args(ExitedPid())));
            Assert.Equal("1.2.0.0", InstalledVersion("InterviewCopilot.exe"));
            Assert.Equal("1.2.0.0", InstalledVersion("InterviewCopilot.dll"));
            Assert.Contains(_install, File.ReadAllText(Directory.GetFiles(_logs, "*.setup.log").Single()));
            Assert.Equal(new[] { "1.2.0.0" }, Restarts());
            // On success the package is deleted.
            Assert.False(File.Exists(_installer));
            // The second space-separated token of each line is its stage; Distinct keeps
            // first-appearance order, so the assertion fixes the order of the stages.
            string[] stages = Log.Split('\n').Where(l => l.Length > 0).Select(l => l.Split(' ')[1]).Distinct().ToArray();
            Assert.Equal(new[] { "stage=initializing", "stage=verifying_download", "stage=waiting_parent", "stage=installing", "stage=verifying_installation", "stage=restarting" }, stages);
        }

        [Fact]
        public void BadArgumentsInstallAndRestartNothing()
        {
            // Ten strings fail parsing, so the run fails at initializing: nothing is installed and
            // nothing is restarted.
            Assert.Equal(1, Run(Args(ExitedPid()).Take(10).ToArray()));
            Assert.Contains("stage=initializing update_failed installer_retained=true type=ArgumentException", Log);
            Assert.Equal("1.0.0.0", InstalledVersion("InterviewCopilot.exe"));
            Assert.Empty(Restarts());
        }

        [Fact]
        public void WrongPackageHashKeepsPackageAndRestartsOldApplication()
        {
            // Sixty-four zeros match no real digest; the package is kept and the old version is
            // restarted.
            Assert.Equal(1, Run(Args(ExitedPid(), sha256: new string('0', 64))));
            Assert.Contains("stage=verifying_download update_failed installer_retained=true type=InvalidDataException", Log);
            Assert.True(File.Exists(_installer));
            Assert.Equal("1.0.0.0", InstalledVersion("InterviewCopilot.exe"));
            Assert.Equal(new[] { "1.0.0.0" }, Restarts());
        }

        [Fact]
        public void ReadyEventIsSignalledAndAMissingOneFails()
        {
            string name = @"Local\InterviewCopilot.UpdateReady." + Guid.NewGuid();
            // No process created this event, so signalling fails at the ready stage and the run
            // exits with 1.
            Assert.Equal(1, Run(Args(ExitedPid()).Concat(new[] { "--ready-event", name }).ToArray()));
            Assert.Contains("stage=ready update_failed", Log);
            Assert.DoesNotContain("native_ready_signaled", Log);
            // After the failed run the logs folder holds just one file; deleting it leaves Log to
            // read only the second run's log.
            File.Delete(Directory.GetFiles(_logs).Single());

            // Named events are per process under Mono, so the helper runs in this process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
            // A manual-reset event stays signalled after the helper sets it, so WaitOne(0) can
            // check it once the helper has finished.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, name))
            {
                // ExecuteAssembly runs the helper's Main with these arguments and returns its exit
                // code; unloading in finally frees the domain even when the assertion fails.
                AppDomain domain = AppDomain.CreateDomain("helper");
                try
                {
                    Assert.Equal(0, domain.ExecuteAssembly(typeof(Program).Assembly.Location,
                        Args(ExitedPid()).Concat(new[] { "--ready-event", name }).ToArray()));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
                Assert.True(ready.WaitOne(0));
            }
            Assert.Contains("stage=ready native_ready_signaled", Log);
        }

        [Fact]
        public void ParentStillRunningStartsNoSetup()
        {
            // The test process stays alive throughout, so the wait for the parent times out with
            // exit code 11; setup never starts, and both the package and version 1.0.0 remain.
            Assert.Equal(11, Run(Args(Process.GetCurrentProcess().Id)));
            Assert.Contains("parent_exit_timeout", Log);
            Assert.DoesNotContain("installer_started", Log);
            Assert.True(File.Exists(_installer));
            Assert.Equal("1.0.0.0", InstalledVersion("InterviewCopilot.exe"));
        }

        [Fact]
        public void FailedSetupRestartsOldApplication()
        {
            // Without the payload exe, setup's first copy throws, so setup exits with 1 and the
            // old application is restarted.
            File.Delete(Path.Combine(Path.GetDirectoryName(_installer), "InterviewCopilot.exe"));
            Assert.Equal(1, Run(Args(ExitedPid())));
            Assert.Contains("stage=installing update_failed", Log);
            Assert.Contains("installer_exit code=1", Log);
            Assert.Equal(new[] { "1.0.0.0" }, Restarts());
        }

        [Fact]
        public void InstalledVersionOtherThanExpectedFails()
        {
            // Setup installs 1.2.0 while 1.3.0 is expected; the log records both file versions in
            // three-part form and the installation check fails.
            Assert.Equal(1, Run(Args(ExitedPid(), "1.3.0")));
            Assert.Contains("installed_exe_version=1.2.0 installed_dll_version=1.2.0 expected_version=1.3.0", Log);
            Assert.Contains("stage=verifying_installation update_failed", Log);
        }
    }
}
