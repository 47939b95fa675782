/*
 * Tests that CRunScriptByRegistryKey.Run starts a policy's script only when a "$$Name$$" value
 * under the key reads "Sent". Each test writes registry values, calls Run with a value name, then
 * checks whether the script left a "ran" file and what the values became. xUnit builds a new
 * instance per test, so each test gets a fresh folder, and Dispose removes the folder and the key.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RunScriptByRegistryKey.Tests
{
    // The rules that Run rests on, in-process, on a key of the tests' own under HKCU.
    public class RunTests : IDisposable
    {
        const string KeyName = @"Software\RunScriptByRegistryKeyTests";
        const string Key = @"HKEY_CURRENT_USER\" + KeyName;
        // The policy's Key is written with an abbreviation and in other case than the request.
        readonly string folder = MakePolicyFolder(@"HKCU\software\runscriptbyregistrykeytests\UPDATE", "");

        // A folder with RunScriptByRegistryKey.xml whose one policy runs update.sh beside it with
        // Args "a b"; the script appends its arguments to the file "ran" there.
        internal static string MakePolicyFolder(string key, string attributes)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // echo ends its output with a newline, so one run with Args "a b" leaves exactly "a
            // b\n" in "ran".
            File.WriteAllText(folder + "/update.sh", "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/ran\"\n");
            // Waiting for chmod makes sure the script is executable before any test can start it.
            Process.Start("chmod", "+x " + folder + "/update.sh").WaitForExit();
            // The attributes string goes in just before "/>", so callers pass "" or text that ends
            // with a space.
            File.WriteAllText(folder + "/RunScriptByRegistryKey.xml", "<policies><policy Key=\"" + key + "\" Exe=\""
                + folder + "/update.sh\" Args=\"a b\" " + attributes + "/></policies>");
            return folder;
        }

        void Run(string valueName)
        {
            var run = new CRunScriptByRegistryKey { RootKey = "HKCU", KeyName = KeyName, ValueName = valueName };
            run.Run(folder + "/RunScriptByRegistryKey.xml", false);
        }

        [Fact]
        public void AbbreviatedKeyInOtherCaseMatches()
        {
            Registry.SetValue(Key, "$$Update$$", "Sent");
            Run("Update");
            Assert.Equal("a b\n", File.ReadAllText(folder + "/ran"));
            // A completed run writes "Done" into the named value and deletes its "$$…$$" flag.
            Assert.Equal("Done", Registry.GetValue(Key, "Update", null));
            Assert.Null(Registry.GetValue(Key, "$$Update$$", null));
        }

        [Fact]
        public void WithoutSentFlagNothingRuns()
        {
            Registry.SetValue(Key, "Update", "new");
            Run("Update");
            Assert.False(File.Exists(folder + "/ran"));
            // With no flag, the value keeps its old content.
            Assert.Equal("new", Registry.GetValue(Key, "Update", null));
        }

        [Fact]
        public void DoneValueDoesNotRunAgainButClearsFlag()
        {
            Registry.SetValue(Key, "Update", "Done");
            Registry.SetValue(Key, "$$Update$$", "Sent");
            Run("Update");
            Assert.False(File.Exists(folder + "/ran"));
            Assert.Null(Registry.GetValue(Key, "$$Update$$", null));
        }

        [Fact]
        public void WithoutMatchingPolicyNothingRuns()
        {
            Registry.SetValue(Key, "$$Other$$", "Sent");
            Run("Other");
            Assert.False(File.Exists(folder + "/ran"));
            // With no matching policy, "Done" is never written.
            Assert.Null(Registry.GetValue(Key, "Other", null));
        }

        public void Dispose()
        {
            // Passing false stops the call from throwing when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
            Directory.Delete(folder, true);
        }
    }
}
