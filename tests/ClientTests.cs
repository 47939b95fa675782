/*
 * Runs the built program and the stubs/client script as child processes from a per-test policy
 * folder, then checks their output for commit before restart and reads the test registry key once
 * they have exited. Every test gets a fresh folder from the field initializer, and Dispose removes
 * both the key tree and the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RunScriptByRegistryKey.Tests
{
    // The program started as a user starts it. The tests share the client key that stubs/client
    // writes, so they stay in this one class, one collection, and never run at once. Mono's registry
    // caches keys in a process, so only the started programs write; a test reads when they are done.
    public class ClientTests : IDisposable
    {
        const string KeyName = @"SOFTWARE\RunScriptByRegistryKeyTests";
        const string Key = @"HKEY_LOCAL_MACHINE\" + KeyName;
        /// <summary>
        /// Names the same key and value as the policy entry in folder, so that policy's Commit and
        /// Reboot attributes govern the run.
        /// </summary>
        const string Request = "RootKey=HKLM \"KeyName=" + KeyName + "\" ValueName=Update";
        /// <summary>
        /// Climbs four levels from the test binaries to the repository root that holds src and
        /// stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly string folder = RunTests.MakePolicyFolder(@"HKLM\" + KeyName + @"\Update", "Commit=\"true\" Reboot=\"true\"");

        string Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a child that fills the pipe from
                // blocking forever.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        static void AssertCommitThenRestart(string output)
        {
            int commit = output.IndexOf("write-filter commit requested: c: /commit");
            // If the restart line is absent, IndexOf gives -1 and commit < -1 fails, so both lines
            // must exist in this order; output is the failure message.
            Assert.True(commit >= 0 && commit < output.IndexOf("restart requested: /r /f /t 001"), output);
        }

        [Fact]
        public void NoArgumentsSaysSo()
        {
            Assert.Contains("RunScriptByRegistryKey: No arguments!", Start("mono", Root + "/src/bin/Debug/net48/RunScriptByRegistryKey.exe"));
        }

        [Fact]
        public void CommitAndRebootOnDemandCommitFirst()
        {
            AssertCommitThenRestart(Start(Root + "/stubs/client", "Commit=1 Reboot=yes"));
        }

        [Fact]
        public void PolicyRunMarksValueDone()
        {
            AssertCommitThenRestart(Start(Root + "/stubs/client", Request));
            Assert.Equal("a b\n", File.ReadAllText(folder + "/ran"));
            Assert.Equal("Done", Registry.GetValue(Key, "Update", null));
            Assert.Null(Registry.GetValue(Key, "$$Update$$", null));
        }

        [Fact]
        public void CommitAndRebootOfAnEarlierPolicyDoNotCarryOver()
        {
            // Only the policy for another key carries Commit and Reboot, while the matching one
            // has just Exe.
            File.WriteAllText(folder + "/RunScriptByRegistryKey.xml", "<policies><policy Key=\"HKLM\\Other\" Commit=\"true\" Reboot=\"true\"/><policy Key=\"HKLM\\"
                + KeyName + "\\Update\" Exe=\"" + folder + "/update.sh\"/></policies>");
            Assert.Contains("RunScriptByRegistryKey: nor commit neither reboot", Start(Root + "/stubs/client", Request));
        }

        [Fact]
        public void DeleteValueRunsAgainAndRemovesValue()
        {
            Start(Root + "/stubs/client", Request);
            // Two "a b" lines below prove the second run ran the script again.
            Start(Root + "/stubs/client", Request + " Value=DeleteValue");
            Assert.Equal("a b\na b\n", File.ReadAllText(folder + "/ran"));
            Assert.Null(Registry.GetValue(Key, "Update", null));
            Assert.Null(Registry.GetValue(Key, "$$Update$$", null));
        }

        public void Dispose()
        {
            // The false argument avoids an exception when no run created the key.
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
            Directory.Delete(folder, true);
        }
    }
}
