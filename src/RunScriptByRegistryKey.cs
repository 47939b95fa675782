/*
 * Runs a configured program once for a given registry value, driven by command-line arguments and
 * an XML policy file, while a machine-wide named mutex makes concurrent instances take turns. Main
 * parses Name=value arguments into a CRunScriptByRegistryKey. It then either runs ewfmgr commit
 * and/or a forced restart directly, or, when neither flag is given, loads
 * RunScriptByRegistryKey.xml from a folder read from the registry and calls Run. Run finds the
 * element whose Key attribute names the target value and requires a "$$name$$" marker value equal
 * to "Sent". It then launches the element's Exe with Args after an optional Delay, marks the value
 * "Done" or deletes it, and removes the marker.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Threading;

namespace RunScriptByRegistryKey
{
    /// <summary>
    /// Holds one target registry value (root, key path, value name) plus options, and performs the
    /// XML-driven run, commit and reboot steps. RootKey, KeyName and ValueName must be set before
    /// Run or CleanTempSentKey, because both build key paths from them.
    /// </summary>
    public class CRunScriptByRegistryKey
    {
        /// <summary>
        /// Win32 error codes compared against Win32Exception.NativeErrorCode to choose a clearer
        /// log message when a process cannot be started.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_ACCESS_DENIED = 5;        
        /// <summary>
        /// Root hive name, stored in long form because the setter passes it through CommonFormat,
        /// e.g. "HKLM" is stored as "HKEY_LOCAL_MACHINE".
        /// </summary>
        private string m_sRootKey;
        private string m_sKeyName;
        private string m_sValueName;
        /// <summary>
        /// Optional instruction from the Value= argument. Only the text "DeleteValue" (any case)
        /// changes Run: it allows a rerun over "Done" and deletes the target value afterwards
        /// instead of writing "Done".
        /// </summary>
        private string m_sValue;

        /// <summary>
        /// Set from command-line arguments. Main uses them to choose between the direct
        /// commit/reboot path and Run; Run ignores them and reads its own Commit and Reboot
        /// attributes from the XML.
        /// </summary>
        private bool m_bCommit = false;
        private bool m_bReboot = false;
        /// <summary>
        /// Milliseconds that Run sleeps before starting the process; a Delay attribute in the XML
        /// overwrites it.
        /// </summary>
        private int m_nDelay = 0;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(uint hWnd, String lpText, String lpCaption, uint uType);
        public string RootKey
        {
            get
            {
                return m_sRootKey;
            }
            set
            {
                m_sRootKey = CommonFormat(value);
            }
        }
        public string KeyName
        {
            get
            {
                return m_sKeyName;
            }
            set
            {
                m_sKeyName = value;
            }
        }
        public string ValueName
        {
            get
            {
                return m_sValueName;
            }
            set
            {
                m_sValueName = value;
            }
        }
        public string Value
        {
            get
            {
                return m_sValue;
            }
            set
            {
                m_sValue = value;
            }
        }
        public int Delay
        {
            get
            {
                return m_nDelay;
            }
            set
            {
                m_nDelay = value;
            }
        }
        public bool Commit
        {
            get
            {
                return m_bCommit;
            }
            set
            {
                m_bCommit = value;
            }
        }
        public bool Reboot
        {
            get
            {
                return m_bReboot;
            }
            set
            {
                m_bReboot = value;
            }
        }

        // run Reboot
        public void RunReboot()
        {
            // Starts shutdown.exe with /r /f /t 001, a forced restart after one second, hidden and
            // with output redirected so the output can be logged.
            Process process = new Process();
            process.StartInfo.FileName = "c:\\Windows\\system32\\shutdown.exe";
            process.StartInfo.Arguments = "/r /f /t 001";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            try
            {
                process.Start();
                // All output is read before WaitForExit, so the child cannot block on a full
                // output pipe while this process waits for it to exit.
                String dbg = "RunScriptByRegistryKey: " + process.StandardOutput.ReadToEnd() + "\n";
                process.WaitForExit();

                Debug.Print(dbg);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Only start failures are handled here, since Start raises Win32Exception when the
                // file cannot be launched; any other exception type propagates to the caller.
                if (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
                {
                    Debug.Print("RunScriptByRegistryKey: File " + process.StartInfo.FileName + " not found. Check the path.\n");
                }
                else if (e.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    Debug.Print("RunScriptByRegistryKey: You do not have permission to execute file " + process.StartInfo.FileName + "\n");
                }
                else
                {
                    Debug.Print("RunScriptByRegistryKey: " + e.Message + "error = " + e.NativeErrorCode + "\n");
                }
            }
        }

        // run Commit
        public void RunCommit()
        {
            Process process = new Process();
            // Same launch and logging pattern as RunReboot, but runs ewfmgr.exe with "c: /commit";
            // because it waits for exit, the commit has finished when this method returns.
            process.StartInfo.FileName = "c:\\Windows\\system32\\ewfmgr.exe";
            process.StartInfo.Arguments = "c: /commit";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            try
            {
                process.Start();
                string dbg = "RunScriptByRegistryKey: " + process.StandardOutput.ReadToEnd() + "\n";
                process.WaitForExit();

                Debug.Print(dbg);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                if (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
                {
                    Debug.Print("RunScriptByRegistryKey: File " + process.StartInfo.FileName + " not found. Check the path.\n");
                }
                else if (e.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    Debug.Print("RunScriptByRegistryKey: You do not have permission to execute file " + process.StartInfo.FileName + "\n");
                }
                else
                {
                    Debug.Print("RunScriptByRegistryKey: " + e.Message + "error = " + e.NativeErrorCode + "\n");
                }
            }
        }

        // executable path
        private string m_sExecutable;
        // command line
        private string m_sArgs;
        /// <summary>
        /// Filled by Run from the matching element's Exe attribute; a new instance holds null here,
        /// which Run reports as no executable found.
        /// </summary>
        public string Executable
        {
            get
            {
                return m_sExecutable;
            }
            set
            {
                m_sExecutable = value;
            }
        }
        public string Args
        {
            get
            {
                return m_sArgs;
            }
            set
            {
                m_sArgs = value;
            }            
        }
        public CRunScriptByRegistryKey()
        {
            Delay = 0;
        }
        /// <summary>
        /// Expands hive abbreviations by plain substring replacement anywhere in the text,
        /// including inside key names, e.g. "HKCU\Soft" gives "HKEY_CURRENT_USER\Soft". None of the
        /// long forms contains an abbreviation, so an already expanded name passes through
        /// unchanged, which lets GetRootKey apply it again to RootKey. A null argument makes
        /// Replace throw.
        /// </summary>
        protected String CommonFormat(String sRegistryKey)
        {
            String sCommonForm = "";

            sCommonForm = sRegistryKey.Replace("HKCR", "HKEY_CLASSES_ROOT");
            sCommonForm = sCommonForm.Replace("HKCU", "HKEY_CURRENT_USER");
            sCommonForm = sCommonForm.Replace("HKLM", "HKEY_LOCAL_MACHINE");
            sCommonForm = sCommonForm.Replace("HKU", "HKEY_USERS");
            sCommonForm = sCommonForm.Replace("HKCC", "HKEY_CURRENT_CONFIG");

            return sCommonForm;
        }
        /// <summary>
        /// Maps the long hive name to the matching Registry base key. Any unrecognised name, e.g. a
        /// misspelt hive, falls back to LocalMachine instead of failing.
        /// </summary>
        protected RegistryKey GetRootKey()
        {
            switch (CommonFormat(RootKey))
            {
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;                    
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;
                default:
                    return Registry.LocalMachine;
            }
        }
        /// <summary>
        /// Deletes the "$$ValueName$$" marker that flags a pending request, so the same value can
        /// be sent again later. Returns true only when the delete succeeds. A missing key returns
        /// false without logging. A missing marker makes DeleteValue throw, because
        /// throwOnMissingValue is true; that is logged and returns false.
        /// </summary>
        protected bool CleanTempSentKey()
        {
            // Write rights are enough to delete a value; the handle is closed in finally whether
            // the delete succeeds or throws.
            RegistryKey reg_key = GetRootKey().OpenSubKey(KeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
            if (reg_key != null)
            {
                // Marker name wraps the value name in $$, e.g. ValueName Go gives "$$Go$$".
                String sName = "$$" + ValueName + "$$";
                try
                {
                    reg_key.DeleteValue(sName, true);
                    return true;
                }
                catch (System.Exception exc)
                {
                    Debug.Print("RunScriptByRegistryKey: Delete value '" + RootKey + "\\" + KeyName + "\\" + "$$" + ValueName + "$$" + "' failed - error = '" + exc.Message + "'\n");
                }
                finally
                {
                    reg_key.Close();
                }
            }
            return false;
        }
        /// <summary>
        /// Handles one value in this order: match the XML policy, check the Sent marker, skip if
        /// already Done, launch, optionally commit and reboot, then record the result and clear the
        /// marker. Early returns before the Done check leave the marker in place. bDebug makes the
        /// launched program visible.
        /// </summary>
        public void Run(String sConfigXmlFileName, bool bDebug)
        {
            // Only bCommit and bReboot are reset for each element. Exe, Args, Key and Delay keep
            // their last seen values, so an element without an Exe attribute keeps the Exe of an
            // earlier element.
            string sXMLkey = "";
            string sXMLexe = "";
            string sXMLargs = "";
            bool bCommit = false;
            bool bReboot = false;
            String sOriginalValue;

            using (XmlReader reader = XmlReader.Create(sConfigXmlFileName))
            {
                reader.MoveToContent();

                // From the first policy element the loop visits every later node in document
                // order. Any element, whatever its name, is examined, so any element carrying a
                // matching Key attribute is accepted.
                reader.ReadToDescendant("policy");

                String sFullyQualifiedValueName;

                do
                {
                    switch(reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is a element.
                            // Commit and Reboot come from the element being read only.
                            bCommit = false;
                            bReboot = false;
                            // Attribute names are matched exactly and case-sensitively. Commit and
                            // Reboot count only when their text is exactly "true", so "True" or
                            // "1" leave them false.
                            while (reader.MoveToNextAttribute()) // Read the attributes.
                            {
                                if (reader.Name == "Exe")
                                {
                                    sXMLexe = reader.Value;
                                }
                                if (reader.Name == "Args")
                                {
                                    sXMLargs = reader.Value;
                                }
                                if (reader.Name == "Delay")
                                {
                                    try
                                    {
                                        // Delay="5000" gives a five-second wait. Text that is not
                                        // a number makes Convert throw, and Delay falls back to 0.
                                        Delay = System.Convert.ToInt32(reader.Value);
                                    }
                                    catch (System.Exception)
                                    {
                                        Delay = 0;
                                    }
                                }
                                if (reader.Name == "Key")
                                {
                                    // Normalised the same way as RootKey, so "HKLM\..." in the XML
                                    // matches a RootKey given as either "HKLM" or
                                    // "HKEY_LOCAL_MACHINE".
                                    sXMLkey = CommonFormat(reader.Value);
                                }
                                if (reader.Name == "Commit")
                                {
                                    if (reader.Value == "true")
                                    {
                                        bCommit = true;
                                    }
                                }
                                if (reader.Name == "Reboot")
                                {
                                    if (reader.Value == "true")
                                    {
                                        bReboot = true;
                                    }
                                }
                            }
                            break;
                    }
                    // Evaluated after every node, not only after elements. Example: RootKey=HKLM,
                    // KeyName=SOFTWARE\App, ValueName=Go gives
                    // "HKEY_LOCAL_MACHINE\SOFTWARE\App\Go", which matches
                    // Key="HKLM\Software\app\go" once both are lower-cased. A null part
                    // concatenates as empty text, so nothing throws here; nulls are caught by the
                    // check after the loop.
                    sFullyQualifiedValueName = RootKey + "\\" + KeyName + "\\" + ValueName;
                    if (sFullyQualifiedValueName.ToLower() == sXMLkey.ToLower())
                    {
                        Executable = sXMLexe;
                        Args = sXMLargs;
                        // The first match wins. If nothing matches, Executable keeps its previous
                        // value and Args is not set.
                        break;
                    }
                }
                while (reader.Read());

                if (RootKey == null || KeyName == null || ValueName == null)
                {
                    Debug.Print("RunScriptByRegistryKey: Bad arguments RootKey, KeyName or ValueName!\n");
                    return;
                }

                // check whether this call into value was sent by Client side
                Object oValue = Registry.GetValue(RootKey + "\\" + KeyName, "$$" + ValueName + "$$", "");                
                // Registry.GetValue returns null when the key is missing and the default "" when
                // the marker value is missing, so both cases stop here. The marker text must be
                // exactly "Sent", with case included.
                if (oValue == null || oValue.ToString() != "Sent")
                {
                    Debug.Print("RunScriptByRegistryKey: There is no 'Sent' in Value name!\n");                    
                    return;
                }
                
                if (Executable == null)
                {
                    Debug.Print("RunScriptByRegistryKey: Failed to build executable - no string found in .xml!\n");
                    return;
                }
                // A missing key or a missing value both leave sOriginalValue empty, which counts
                // as not yet done.
                oValue = Registry.GetValue(RootKey + "\\" + KeyName, ValueName, "");
                sOriginalValue = "";
                if (oValue != null)
                {
                    sOriginalValue = oValue.ToString();
                }
                // A value already "Done" is not run again unless Value is "DeleteValue"; both
                // comparisons ignore case. Example: "DONE" with Value null clears the marker and
                // returns here.
                if (sOriginalValue.ToLower() == "Done".ToLower() && (Value == null || Value.ToLower() != "DeleteValue".ToLower()))
                {
                    Debug.Print("RunScriptByRegistryKey: " + RootKey + "\\" + KeyName + "\\" + ValueName + " already 'Done'!\n");
                    // Value must be unlocked for multiclients systems. delete temporary key
                    CleanTempSentKey();
                    return;
                }

                try
                {
                    Process process = new Process();
                    process.StartInfo.FileName = Executable;
                    if (Args != null && Args.Length > 0)
                    {
                        process.StartInfo.Arguments = Args;     // append command args
                    }
                    // check whether it is a .exe in executable string or can be run through cmd
                    if (Executable.Substring(Executable.LastIndexOf('.')+1).ToLower() == "exe")
                    {
                        // The extension test takes the text after the last dot, so
                        // "C:\Tools\job.EXE" gives "exe". With no dot, LastIndexOf is -1 and the
                        // whole string is compared. Executables start directly without the shell
                        // and stay hidden unless bDebug is set.
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.CreateNoWindow = true;
                        if (bDebug)
                        {
                            process.StartInfo.CreateNoWindow = false;
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                        }
                        process.StartInfo.UseShellExecute = false;
                    }
                    else
                    {
                        // Anything else, such as a script, is opened through the shell so its file
                        // association handles it; bDebug shows it minimised instead of hidden.
                        process.StartInfo.CreateNoWindow = false;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        if (bDebug)
                        {
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                        }
                        process.StartInfo.UseShellExecute = true;
                    }

                    Debug.Print("RunScriptByRegistryKey: Running [" + Executable + " " + Args + "]\n");

                    // add delay if any
                    if (Delay > 0)
                    {
                        // Blocks this thread for Delay milliseconds before the launch.
                        Thread.Sleep(Delay);
                    }
                    
                    // WaitForExit has no timeout, so commit, reboot and the registry update below
                    // happen only after the launched program ends.
                    process.Start();
                    // wait for the process to complete before continuing (you can use the Exited event to do this aswell)
                    process.WaitForExit();
                }
                catch (System.ComponentModel.Win32Exception exc)
                {
                    // A failed start is logged and not rethrown, so the flow still goes on to
                    // commit or reboot and still writes "Done" or deletes the value.
                    int error_code = exc.NativeErrorCode;

                    if (error_code == ERROR_FILE_NOT_FOUND)
                    {
                        Debug.Print("RunScriptByRegistryKey: File '" + Executable + "' not found. Check the path.\n");
                    }
                    else if (error_code == ERROR_ACCESS_DENIED)
                    {
                        Debug.Print("RunScriptByRegistryKey: You do not have permission to execute file ''" + Executable + "'\n");
                    }
                    else if(error_code == ERROR_PATH_NOT_FOUND)
                    {
                        Debug.Print("RunScriptByRegistryKey: Path to file '" + Executable + "' not found. Check the path.\n");
                    }
                    else
                    {
                        Debug.Print("RunScriptByRegistryKey: Unknown message - '" + exc.Message + "'. Error = " + exc.NativeErrorCode + "\n");
                    }
                }

                String dbg = "RunScriptByRegistryKey: ";
                // bCommit and bReboot hold the attributes of the last element read; when a match
                // was found, that is the matching element.
                if (!bCommit && !bReboot)
                {
                    dbg += "nor commit neither reboot\n";
                    Debug.Print(dbg);
                }
                else
                {
                    if (bCommit)
                    {
                        dbg += "commit";
                        if (bReboot)
                        {
                            dbg += " and reboot";
                        }
                        else
                        {
                            dbg += " without reboot";
                        }
                    }
                    else
                    {
                        if (bReboot)
                        {
                            dbg += "only reboot";
                        }
                    }
                    Debug.Print(dbg + "\n");
                    // Commit runs before reboot, and RunCommit waits for ewfmgr to exit, so the
                    // commit finishes before the restart is requested.
                    if (bCommit)
                    {
                        RunCommit();
                    }
                    if (bReboot)
                    {
                        RunReboot();
                    }
                }

                if (Value != null && Value.ToLower() == "DeleteValue".ToLower())
                {                    
                    // Opening with FullControl on the subkey precedes deleting the target value
                    // itself; a missing value makes DeleteValue throw, and that is only logged.
                    RegistryKey reg_key = GetRootKey().OpenSubKey(KeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                    if (reg_key != null)
                    {
                        try
                        {
                            reg_key.DeleteValue(ValueName, true);
                        }
                        catch (System.Exception exc)
                        {
                            Debug.Print("RunScriptByRegistryKey: Delete value '" + RootKey + "\\" + KeyName + "\\" + ValueName + "' failed - error = '" + exc.Message + "'\n");
                        }
                        finally
                        {
                            reg_key.Close();
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Registry.SetValue creates the key if it does not exist and writes "Done"
                        // as a string; a failure is logged, and the marker is still cleared
                        // afterwards.
                        Registry.SetValue(RootKey + "\\" + KeyName, ValueName, "Done");
                    }
                    catch (System.Exception exc)
                    {
                        Debug.Print("RunScriptByRegistryKey: Set value '" + RootKey + "\\" + KeyName + "\\" + ValueName + "' failed - error = '" + exc.Message + "'\n");
                    }
                }

                // Value must be unlocked for multiclients systems. delete temporary key
                CleanTempSentKey();
            }
        }
    }
    /// <summary>
    /// Console entry point: waits for the machine-wide named mutex, parses arguments, then
    /// dispatches either to commit and reboot or to the XML-driven Run.
    /// </summary>
    class RunScriptByRegistryKey
    {
        /// <summary>
        /// The Global\ prefix makes the mutex visible across all sessions, so instances started in
        /// different user sessions also wait for each other.
        /// </summary>
        static String sMutexName = "Global\\RunScriptByKeyName";
        static Mutex mutex;
        static void Main(string[] args)
        {
            // Sends Debug output to the console. Debug.Print and Debug.WriteLine calls are
            // compiled only into DEBUG builds, so a release build prints none of these messages.
            ConsoleTraceListener tr_console = new ConsoleTraceListener();
            Debug.Listeners.Add(tr_console);

            bool bNeedReleaseMutex = false;

            try
            {
                // Open the mutex.
                mutex = Mutex.OpenExisting(sMutexName);
                // Waits up to Int32.MaxValue milliseconds, about 24.8 days, for the instance that
                // holds the mutex; the result records whether this process now owns it.
                bNeedReleaseMutex = mutex.WaitOne(Int32.MaxValue,false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Exception thrown:" + ex.Message + " Creating a new mutex...");
                // OpenExisting throws when no instance has created the mutex yet, and this process
                // then creates it already owned.
                mutex = new Mutex(true, sMutexName);
                bNeedReleaseMutex = true;
            }

            CRunScriptByRegistryKey run_script_by_reg_key = new CRunScriptByRegistryKey();
            bool runDebug = false;

            if (args.Length <= 0)
            {
                Debug.Print("RunScriptByRegistryKey: No arguments!\n");
                mutex.ReleaseMutex();
                return;
            }
            else
            {
                Debug.Print("RunScriptByRegistryKey: arguments - \n");
                // Each argument has the form Name=value with a case-sensitive prefix. A later
                // duplicate overwrites an earlier one, and unknown arguments are only logged.
                // Debug= has no continue, but none of the later prefixes can match it.
                foreach(string s in args)
                {
                    Debug.Print(s + "\n");
                    if (s.StartsWith("Debug="))
                    {
                        string si = s.Substring("Debug=".Length).Trim();
                        if (si.ToLower() == "true" || si.ToLower() == "yes" || si == "1")
                        {
                            runDebug = true;
                        }
                    }
                    if (s.StartsWith("RootKey="))
                    {
                        run_script_by_reg_key.RootKey = s.Substring("RootKey=".Length).Trim();
                        continue;
                    }
                    if (s.StartsWith("KeyName="))
                    {
                        run_script_by_reg_key.KeyName = s.Substring("KeyName=".Length).Trim();
                        continue;
                    }
                    if (s.StartsWith("ValueName="))
                    {
                        run_script_by_reg_key.ValueName = s.Substring("ValueName=".Length).Trim();
                        continue;
                    }
                    // value string, if any
                    if (s.StartsWith("Value="))
                    {
                        run_script_by_reg_key.Value = s.Substring("Value=".Length).Trim();
                        continue;
                    }
                    // 'reboot' flag, if any
                    if (s.StartsWith("Reboot="))
                    {
                        string si = s.Substring("Reboot=".Length).Trim();
                        // Accepts true or yes in any case, or 1; any other text, including an
                        // empty value or Reboot=no, sets false. Commit= follows the same rule.
                        if (si.ToLower() == "true" || si.ToLower() == "yes" || si == "1")
                        {
                            run_script_by_reg_key.Reboot = true;
                        }
                        else
                        {
                            run_script_by_reg_key.Reboot = false;
                        }
                        continue;
                    }
                    // 'commit' flag, if any
                    if (s.StartsWith("Commit="))
                    {
                        string si = s.Substring("Commit=".Length).Trim();
                        if (si.ToLower() == "true" || si.ToLower() == "yes" || si == "1")
                        {
                            run_script_by_reg_key.Commit = true;
                        }
                        else
                        {
                            run_script_by_reg_key.Commit = false;
                        }
                        continue;
                    }
                }
            }

            // check whether "reboot" or "commit" was requested
            if (!run_script_by_reg_key.Reboot && !run_script_by_reg_key.Commit)
            {
                // Without Commit or Reboot arguments the XML path runs. The config file must be in
                // the folder named by this key's FullPath value, and the key is opened read-only.
                using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalleTra\Xcalibur_4\Client", false))
                {
                    if (null != reg_key)
                    {
                        String full_path = reg_key.GetValue("FullPath").ToString();

                        String config_path = full_path + "\\RunScriptByRegistryKey.xml";
                        if (!File.Exists(config_path))	// Check if the file exists
                        {
                            Debug.Print("RunScriptByRegistryKey: File [" + config_path + "] doesn't exist.\n");
                        }
                        else
                        {
                            Debug.Print("RunScriptByRegistryKey: File " + config_path + " loading...\n");
                            run_script_by_reg_key.Run(config_path, runDebug);
                        }
                    }
                }
            }
            else
            {
                // Direct mode never reads the XML or touches the target value; when both flags are
                // given, commit runs before reboot.
                if(run_script_by_reg_key.Commit)
                {
                    run_script_by_reg_key.RunCommit();
                }
                if(run_script_by_reg_key.Reboot)
                {
                    run_script_by_reg_key.RunReboot();
                }
            }
            try
            {
                // The mutex is released whenever this process holds it, opened or created.
                if (bNeedReleaseMutex)
                {
                    mutex.ReleaseMutex();
                }
            }
            catch(Exception ex)
            {
                Debug.Print("ReleaseMutex failed with error:" + ex.Message + "\n");
            }
        }
    }
}
