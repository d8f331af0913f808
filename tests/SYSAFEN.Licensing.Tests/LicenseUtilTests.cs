/*
 * Runs the built LicenseUtil executable under mono as a separate process, so that the tests see
 * exactly the exit codes, standard output and standard error that a user of the command line would
 * see. Run starts the process, collects both streams and waits for it to end, and each test checks
 * one kind of argument handling: the usage text, application names that are unknown or missing,
 * and names typed with spaces or in another case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SYSAFEN.Licensing.Tests
{
    /// <summary>
    /// Runs LicenseUtil as a user does, as a process under Mono.
    /// </summary>
    public class LicenseUtilTests
    {
        private static (int ExitCode, string Output, string Error) Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SYSAFEN.Licensing.LicenseUtil.exe");
            // Each argument is wrapped in double quotes, so an argument such as "walls and tiles"
            // reaches the program as one entry rather than three.
            var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so a full buffer on either pipe cannot block the child process while this method
                // waits on the other.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        [Fact]
        public void NoArgumentsAndHelpPrintTheVerbs()
        {
            foreach (var args in new[] { new string[0], new[] { "help" } })
            {
                var run = Run(args);
                Assert.Equal(1, run.ExitCode);
                // The verbs are expected on standard error, each with two spaces before it and one
                // after, as rows of a usage list.
                Assert.All(new[] { "login", "logout", "activate", "release", "list", "fix" }, verb => Assert.Contains("  " + verb + " ", run.Error));
            }
        }

        [Fact]
        public void ActivateNamesTheUnknownApplicationAndTheValidNames()
        {
            // Automap is a valid name and Photoshop is not, so the run should exit with code 1.
            var run = Run("activate", "Automap", "Photoshop");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("The following are not valid application names: Photoshop", run.Output);
            Assert.Contains("Valid application names are: Automap, ColorExtract, WallsAndTiles, Crossmap, Omnitiles, MaterialManager, Mosaic", run.Output);
            // The missing "Attempting" line shows that one bad name stops the command before any
            // application is tried.
            Assert.DoesNotContain("Attempting", run.Output);
        }

        [Fact]
        public void ActivateWithoutANameAsksForOne()
        {
            var run = Run("activate");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Please supply at least one application name.", run.Output);
        }

        [Fact]
        public void ReleaseAcceptsNamesWithSpacesAndInAnyCase()
        {
            // Release must map "walls and tiles" to WallsAndTiles and "AUTOMAP" to Automap, and
            // exit with 0.
            var run = Run("release", "walls and tiles", "AUTOMAP");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Attempting to release WallsAndTiles...", run.Output);
            Assert.Contains("Attempting to release Automap...", run.Output);
        }
    }
}
