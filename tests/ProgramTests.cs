/*
 * Exercises Program.ParseArguments and Program.VerifyInstallerHash inside the test process against
 * a temporary folder. The folder holds a small installer file and an empty application file. The
 * constructor builds that folder and Dispose deletes it, and xUnit creates a new instance for each
 * test, so every test starts from a fresh copy. Args builds the six required name-value pairs
 * pointing at those files. Each test edits them through changes, then asserts either the exception
 * type and message or the normalised Options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace InterviewCopilot.UpdateHelper.Tests
{
    /// <summary>The argument and package rules that every job of the helper rests on.</summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// Sixty-four hex digits, the shape of a SHA-256 digest; it is not the hash of the
        /// installer, so ParseArguments succeeding with it shows that parsing checks only the
        /// format.
        /// </summary>
        private const string Sha256 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        /// <summary>
        /// A Local\ prefix followed by a GUID is the form the parser accepts; the tests below
        /// reject a Global\ prefix and a suffix that is not a GUID.
        /// </summary>
        private const string ReadyEvent = @"Local\InterviewCopilot.UpdateReady.2f1c6a0e-5b7d-4c1a-9e3f-8d2b4a6c0e1f";
        /// <summary>
        /// The GUID in "N" form, with no hyphens, makes every instance's folder unique, so tests
        /// running side by side cannot collide.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "helper-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _installer;
        private readonly string _application;

        public ProgramTests()
        {
            // Creating app\sub also creates _root and app; sub exists so a test can point
            // --application one level too deep.
            Directory.CreateDirectory(Path.Combine(_root, "app", "sub"));
            _installer = Path.Combine(_root, "setup.exe");
            _application = Path.Combine(_root, "app", "InterviewCopilot.exe");
            // The content is arbitrary: ParseArguments only needs the file to exist, and the hash
            // test hashes whatever is written here.
            File.WriteAllText(_installer, "package");
            // The application file may be empty, but it must exist; the last path test deletes it
            // and expects FileNotFoundException.
            File.WriteAllText(_application, "");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>The six required pairs, with each change (name, value) replacing a value, or
        /// removing the pair where the value is null, or adding a pair.</summary>
        private string[] Args(params string[] changes)
        {
            // These are the defaults; changes are read as name and value, two at a time. For
            // example, Args("--expected-sha256", null, "--ready-event", X) drops the hash pair and
            // appends a ready-event pair, which keeps the count at twelve strings.
            var pairs = new List<KeyValuePair<string, string>>
            {
                Pair("--parent-pid", "1"), Pair("--installer", _installer),
                Pair("--install-dir", Path.Combine(_root, "app")), Pair("--application", _application),
                Pair("--expected-version", "1.2.3"), Pair("--expected-sha256", Sha256)
            };
            for (int i = 0; i < changes.Length; i += 2)
            {
                int index = pairs.FindIndex(p => p.Key == changes[i]);
                // A name that is not found is appended even when its value is null, because this
                // check comes before the null check.
                if (index < 0)
                {
                    pairs.Add(Pair(changes[i], changes[i + 1]));
                }
                else if (changes[i + 1] == null)
                {
                    pairs.RemoveAt(index);
                }
                else
                {
                    pairs[index] = Pair(changes[i], changes[i + 1]);
                }
            }
            // Flattens the pairs back into command-line order: name, value, name, value.
            return pairs.SelectMany(p => new[] { p.Key, p.Value }).ToArray();
        }

        private static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// Assert.Throws matches the exact type, so Rejects&lt;ArgumentException&gt; fails if a
        /// derived exception is thrown. The exception is returned so that callers can inspect its
        /// message.
        /// </summary>
        private T Rejects<T>(params string[] changes) where T : Exception
        {
            return Assert.Throws<T>(() => Program.ParseArguments(Args(changes)));
        }

        [Fact]
        public void ParseArgumentsNormalisesValidArguments()
        {
            // A copy with an upper-case name makes that path exist even on a case-sensitive file
            // system, so only the parser's name check is exercised.
            File.WriteAllText(Path.Combine(_root, "app", "INTERVIEWCOPILOT.EXE"), "");
            // The version with leading zeros must come back as 1.2.3, and the install directory
            // must come back without its trailing slash.
            Program.Options options = Program.ParseArguments(Args(
                "--expected-version", "01.02.003",
                "--install-dir", Path.Combine(_root, "app") + "/",
                "--application", Path.Combine(_root, "app", "INTERVIEWCOPILOT.EXE"),
                "--ready-event", ReadyEvent));
            Assert.Equal("1.2.3", options.ExpectedVersion);
            Assert.Equal(Path.Combine(_root, "app"), options.InstallDirectory);
            Assert.Equal(ReadyEvent, options.ReadyEvent);
            Assert.Equal(1, options.ParentPid);
            // Without --ready-event the option is null, so that pair is optional.
            Assert.Null(Program.ParseArguments(Args()).ReadyEvent);
        }

        [Fact]
        public void ParseArgumentsRejectsMalformedPairs()
        {
            // A null array, ten strings (five pairs) and thirteen strings (an odd count) must all
            // fail the count check.
            foreach (string[] args in new[] { null, Args().Take(10).ToArray(), Args().Concat(new[] { "--ready-event" }).ToArray() })
            {
                Assert.StartsWith("Expected six", Assert.Throws<ArgumentException>(() => Program.ParseArguments(args)).Message);
            }
            // Dropping the hash and adding a second --parent-pid keeps six pairs; the repeat is
            // reported as Unknown, not counted.
            string[] duplicate = Args("--expected-sha256", null).Concat(new[] { "--parent-pid", "1" }).ToArray();
            Assert.StartsWith("Unknown", Assert.Throws<ArgumentException>(() => Program.ParseArguments(duplicate)).Message);
            Assert.StartsWith("Unknown", Rejects<ArgumentException>("--unknown", "x").Message);
            Assert.StartsWith("Unknown", Rejects<ArgumentException>("--expected-version", " ").Message);
            // Six pairs again, but one required name is missing, so the message names what is
            // required.
            Assert.Contains("required", Rejects<ArgumentException>("--expected-sha256", null, "--ready-event", ReadyEvent).Message);
        }

        [Fact]
        public void ParseArgumentsRejectsBadValues()
        {
            // A leading sign, a leading space, zero, and this process's own pid (which here is
            // also the parser's process) are all rejected.
            foreach (string pid in new[] { "+42", " 42", "0", Process.GetCurrentProcess().Id.ToString() })
            {
                Rejects<ArgumentException>("--parent-pid", pid);
            }
            // Exactly three numeric parts with no prefix are accepted.
            foreach (string version in new[] { "1.2", "1.2.3.4", "v1.2.3" })
            {
                Rejects<ArgumentException>("--expected-version", version);
            }
            // A part beyond the Int32 range surfaces as OverflowException rather than
            // ArgumentException.
            Rejects<OverflowException>("--expected-version", "1.2.99999999999");
            // Sixty-three digits are one short, and the next line brings in the non-hex letter g.
            Rejects<ArgumentException>("--expected-sha256", Sha256.Substring(1));
            Rejects<ArgumentException>("--expected-sha256", Sha256.Replace('a', 'g'));
            Rejects<ArgumentException>("--ready-event", @"Global\InterviewCopilot.UpdateReady." + Guid.NewGuid());
            Rejects<ArgumentException>("--ready-event", @"Local\InterviewCopilot.UpdateReady.not-a-guid");
        }

        [Fact]
        public void ParseArgumentsRejectsBadPaths()
        {
            Rejects<ArgumentException>("--installer", "setup.exe");
            // The file does not exist, yet ArgumentException is expected, so the quote character
            // is rejected before existence is checked.
            Rejects<ArgumentException>("--installer", Path.Combine(_root, "set\"up.exe"));
            File.WriteAllText(Path.Combine(_root, "app", "Other.exe"), "");
            // The file exists but has the wrong name; the next line has the right name in the
            // wrong folder, which also fails before any existence check.
            Rejects<ArgumentException>("--application", Path.Combine(_root, "app", "Other.exe"));
            Rejects<ArgumentException>("--application", Path.Combine(_root, "app", "sub", "InterviewCopilot.exe"));
            // A well-formed absolute path that is absent gives FileNotFoundException.
            Rejects<FileNotFoundException>("--installer", Path.Combine(_root, "missing.exe"));
            File.Delete(_application);
            Rejects<FileNotFoundException>();
        }

        [Fact]
        public void VerifyInstallerHashComparesEveryByteInEitherCase()
        {
            string actual;
            using (var sha256 = SHA256.Create())
            {
                actual = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(_installer))).Replace("-", "");
            }
            // The comparison must accept the digest in either case.
            Program.VerifyInstallerHash(_installer, actual.ToUpperInvariant());
            Program.VerifyInstallerHash(_installer, actual.ToLowerInvariant());
            // Keeps the first 62 digits (31 bytes) and sets the last byte to 00, or to 01 if it
            // already was 00, so only the final byte differs.
            string lastByteWrong = actual.Substring(0, 62) + (actual.EndsWith("00") ? "01" : "00");
            Assert.Throws<InvalidDataException>(() => Program.VerifyInstallerHash(_installer, lastByteWrong));
            Assert.Throws<InvalidDataException>(() => Program.VerifyInstallerHash(_installer, "xyz"));
            // Even with a null expected hash, a missing file is reported as FileNotFoundException,
            // so existence is checked first.
            Assert.Throws<FileNotFoundException>(() => Program.VerifyInstallerHash(Path.Combine(_root, "missing.exe"), null));
        }
    }
}
