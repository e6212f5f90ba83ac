/*
 * Finds activation servers that need attention and prepares the machine for installing or removing
 * the activation service. CheckActivationServers runs a helper tool through RunProcess, and its
 * output handler stores each output line as a bracketed entry in the shared static sortOutput.
 * GetServerNames returns that text raw, and GetServerList parses it into name and status objects.
 * StopFTAService kills the related processes, retrying with the take-ownership privilege enabled,
 * then asks sc.exe to stop the service. Every RunProcess call replaces sortOutput, so the server
 * list must be read before another process is run.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.ObjectModel;
using IRockwellSetup;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

using CommonInstallPlugin.Resources;

namespace CommonInstallPlugin
{
    class FTAServerManager
    {
        /// <summary>
        /// Library name for the Windows Installer import; the runtime appends .dll when it loads
        /// it.
        /// </summary>
        private const string MSI_LIB = "msi";

        #region MsiErrors
        /// <summary>
        /// Win32 and Windows Installer result codes returned by MsiGetProductInfo. NoError and
        /// Success share 0, so ToString on a zero result may print either name. E_Fail is an
        /// HRESULT with its high bit set, which is why the base type is uint rather than int.
        /// </summary>
        public enum MsiError : uint
        {
            NoError = 0,
            Success = 0,
            FileNotFound = 2,
            AccessDenied = 5,
            InvalidHandle = 6,
            NotEnoughMemory = 8,
            InvalidData = 13,
            OutOfMemory = 14,
            InvalidParameter = 87,
            OpenFailed = 110,
            DiskFull = 112,
            CallNotImplemented = 120,
            BadPathName = 161,
            NoData = 232,
            MoreData = 234,
            NoMoreItems = 259,
            Directory = 267,
            FileInvalid = 1006,
            AppHelpBlock = 1259,
            InstallServiceFailure = 1601,
            InstallUserExit = 1602,
            InstallFailure = 1603,
            InstallSuspend = 1604,
            UnknownProduct = 1605,
            UnknownFeature = 1606,
            UnknownComponent = 1607,
            UnknownProperty = 1608,
            InvalidHandleState = 1609,
            BadConfiguration = 1610,
            IndexAbsent = 1611,
            InstallSourceAbsent = 1612,
            InstallPackageVersion = 1613,
            ProductUninstalled = 1614,
            BadQuerySyntax = 1615,
            InvalidField = 1616,
            InstallAlreadyRunning = 1618,
            InstallPackageOpenFailed = 1619,
            InstallPackageInvalid = 1620,
            InstallUIFailure = 1621,
            InstallLogFailure = 1622,
            InstallLanguageUnsupported = 1623,
            InstallTransformFailure = 1624,
            InstallPackageRejected = 1625,
            FunctionNotCalled = 1626,
            FunctionFailed = 1627,
            InvalidTable = 1628,
            DatatypeMismatch = 1629,
            UnsupportedType = 1630,
            CreateFailed = 1631,
            InstallTempUnwritable = 1632,
            InstallPlatformUnsupported = 1633,
            InstallNotUsed = 1634,
            PatchPackageOpenFailed = 1635,
            PatchPackageInvalid = 1636,
            PatchPackageUnsupported = 1637,
            ProductVersion = 1638,
            InvalidCommandLine = 1639,
            InstallRemoteDisallowed = 1640,
            SuccessRebootInitiated = 1641,
            PatchTargetNotFound = 1642,
            InstallTransformRejected = 1643,
            InstallRemoteProhibited = 1644,
            InvalidDataType = 1804,
            BadUserName = 2202,
            SucessRebootRequired = 3010,
            E_Fail = 0x80004005
        }
        #endregion

        #region MSIFunctions
        /// <summary>
        /// CharSet.Auto binds to the Unicode entry point on current Windows. valueSize goes in as
        /// the buffer capacity in characters and comes back as the length written, or the length
        /// needed when the result is MoreData.
        /// </summary>
        [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
        public static extern MsiError MsiGetProductInfo(
                   [In] string product,
                   [In] string property,
                   [Out] StringBuilder value,
                   ref uint valueSize);
        #endregion

        #region Priviledge token functions
        /// <summary>
        /// Opens a process token so its privileges can be changed; the handle returned must be
        /// released with CloseHandle.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, TokenAccessLevels DesiredAccess, out IntPtr TokenHandle);

        /// <summary>
        /// Changes only the privileges listed in NewState while DisableAllPrivileges is false;
        /// callers here pass zero pointers, so the previous state is not captured.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, [MarshalAs(UnmanagedType.Bool)]bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, UInt32 Bufferlength, IntPtr PreviousState, IntPtr ReturnLength);

        /// <summary>
        /// Maps a privilege name to its locally unique identifier; a null system name means the
        /// local machine.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out LUID lpLuid);

        /// <summary>
        /// Releases the token handle opened by OpenProcessToken.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
        #endregion

        #region  TOKEN_PRIVILEGES
        /// <summary>
        /// Field order mirrors the Win32 LUID layout, a 32-bit unsigned low part followed by a
        /// signed high part, so the struct marshals as it is.
        /// </summary>
        public struct LUID
        {
            uint lowPart;
            int highPart;

            public uint LowPart
            {
                get { return lowPart; }
                set { lowPart = value; }
            }

            public int HighPart
            {
                get { return highPart; }
                set { highPart = value; }
            }
        }

        /// <summary>
        /// Pairs a privilege LUID with its attribute flags; EnableDisablePrivilege sets 2 to enable
        /// the privilege and 0 to disable it.
        /// </summary>
        public struct LUID_AND_ATTRIBUTES
        {
            LUID luid;
            uint attributes;

            public LUID LUID
            {
                get { return luid; }
                set { luid = value; }
            }

            public uint Attributes
            {
                get { return attributes; }
                set { attributes = value; }
            }
        }

        /// <summary>
        /// Marshals as a count followed by an inline array of exactly one entry because of
        /// SizeConst = 1. Only one privilege can be set per call, and PrivilegeCount must be 1 with
        /// a one-element array.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            uint privilegeCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            LUID_AND_ATTRIBUTES[] privileges;

            public uint PrivilegeCount
            {
                get { return privilegeCount; }
                set { privilegeCount = value; }
            }

            public LUID_AND_ATTRIBUTES[] Privileges
            {
                get { return privileges; }
                set { privileges = value; }
            }
        }
        #endregion


        /// <summary>
        /// Counts the non-empty lines the output handler has received; it is only ever incremented.
        /// </summary>
        private static int numOutputLines = 0;
        /// <summary>
        /// Output of the last run in the form [line][line]. It is null until a process is first run
        /// and is replaced with a new builder on every RunProcess call.
        /// </summary>
        private static StringBuilder sortOutput;

        /// <summary>
        /// Returns the raw bracketed output, or an empty string before any run; callers treat empty
        /// as no servers to report.
        /// </summary>
        public static string GetServerNames()
        {
            if (null == sortOutput)
            {
                return "";
            }

            return sortOutput.ToString();
        }

        /// <summary>
        /// Needs sortOutput set by an earlier run. Each pass expects the remaining text to begin
        /// with '[' and each entry to hold a '|' and no ']'. The output handler's format gives this
        /// when the tool writes name|status lines.
        /// </summary>
        public static ObservableCollection<ActivationServer> GetServerList()
        {
            ObservableCollection<ActivationServer> serverList = new ObservableCollection<ActivationServer>();
            string sourceString = sortOutput.ToString();
            while(sourceString.IndexOf("[") >= 0)
            {
                int firstBraIndex = sourceString.IndexOf("[");
                int firstKetIndex = sourceString.IndexOf("]");
                // With "[SRV1|1][SRV2|2]", the first pass finds '[' at 0 and ']' at 7, so curStr
                // is the 6 characters "SRV1|1". The length firstKetIndex - 1 equals the entry
                // length only because '[' sits at index 0.
                string curStr = sourceString.Substring(firstBraIndex + 1, firstKetIndex - 1);
                string serverName = curStr.Substring(0, curStr.IndexOf("|"));
                // Only the single character after '|' is taken as the status code.
                string serverStatus = curStr.Substring(curStr.IndexOf("|") + 1, 1);

                ActivationServer server = new ActivationServer();
                server.ServerName = serverName;

                // Codes 1 and 2 become localized messages; any other code is shown as the raw
                // character.
                if (serverStatus.CompareTo("1") == 0)
                {
                    serverStatus = Resources.Resources.IDS_FTA_SERVER_NEED_UPDATING;
                }
                else if (serverStatus.CompareTo("2") == 0)
                {
                    serverStatus = Resources.Resources.IDS_FTA_SERVER_UNRESPONSIVE;
                }
                server.Status = serverStatus;

                serverList.Add(server);

                // Drops the entry and both of its brackets. The remaining length is the total,
                // less the entry, less 2: in the example 16 - 6 - 2 = 8 characters, "[SRV2|2]",
                // stay for the next pass.
                sourceString = sourceString.Substring(firstKetIndex + 1, sourceString.Length - curStr.Length - 2);
            }

            return serverList;
        }

        /// <summary>
        /// Returns false when the tool is missing. Otherwise it returns whether the tool could be
        /// started and waited on; the exit code is only logged.
        /// </summary>
        public static bool CheckActivationServers(IRockwellSetupCallback pCallback)
        {
            bool bSuccess = false;
            int dwExitCode = 0;

            pCallback.WriteToLog("FTAPlugin: Checking if any activation servers need be updated");
            string appName = "CheckActivationServers.exe";
            // The name is relative, so it is resolved against the process's current working
            // directory.
            if (!File.Exists(appName))
            {
                pCallback.WriteToLog("FTAPlugin: Can not find CheckActivationServers.exe");
                return false;
            }

            sortOutput = new StringBuilder();
            bSuccess = FTAServerManager.RunProcess(appName, string.Empty, out dwExitCode, true);
            if (!bSuccess)
            {
                pCallback.WriteToLog("FTAPlugin: Run Process failed, process info: ", appName, ", exit code:", dwExitCode);
            }
           
            // Logs the bracketed output, which is empty if the tool wrote nothing.
            pCallback.WriteToLog("FTAPlugin: CheckActivationServers.exe output: ", GetServerNames());
            if (dwExitCode == 0)
            {
                pCallback.WriteToLog("dwExitCode == 0");
            }
            else
            {
                pCallback.WriteToLog("dwExitCode == ", dwExitCode);
            }

            return bSuccess;
        }
        
        /// <summary>
        /// Raised asynchronously for each line the child writes. A null Data marks the end of the
        /// stream and is skipped along with blank lines, so only non-empty bracketed entries are
        /// added.
        /// </summary>
        private static void SortOutputHandler(object sendingProcess, DataReceivedEventArgs outline)
        {
            if (!string.IsNullOrEmpty(outline.Data))
            {
                numOutputLines++;

                sortOutput.Append("[" + outline.Data + "]");
            }
        }

        /// <summary>
        /// Reads the installed product's VersionString through the Windows Installer and reports
        /// whether it begins with strVersion. For example, an installed 6.01.123 with strVersion
        /// 6.01 gives true.
        /// </summary>
        public static bool CheckForMsiProductOnBox(IRockwellSetupCallback pCallback, string strProductCode, string strVersion)
        {
            bool bResult = false;
            StringBuilder VersionBuf = new StringBuilder(100);

            try
            {
                // The capacity goes in as the buffer size in characters and is updated by the
                // call.
                uint uiSize = (uint)VersionBuf.Capacity;
                MsiError MyMsiError = MsiGetProductInfo(strProductCode, "VersionString", VersionBuf, ref uiSize);
                // An error code and an empty version are both logged, but neither returns early;
                // the outcome below rests only on the buffer contents.
                if (MyMsiError != MsiError.Success || string.IsNullOrEmpty(VersionBuf.ToString()))
                {
                    pCallback.WriteToLog("FTAPlugin: Get installed FTA Version using product code failed with error:",  MyMsiError.ToString());
                }
            }
            catch (Exception ex)
            {
                pCallback.WriteToLog("Get installed FTA Version using upgrade code failed. ",
                "Exception message: ", ex.Message);
            }

            // IndexOf == 0 makes this a prefix match, so 6.01 matches 6.01 and 6.01.5 but not
            // 16.01.
            if (!string.IsNullOrEmpty(VersionBuf.ToString()) && VersionBuf.ToString().IndexOf(strVersion) == 0)
            {
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Writes AutoRenewalsEnabled = 0 under the activation key in the 32-bit registry view of
        /// HKLM, so on 64-bit Windows it lands in the WOW6432Node area. Returns false when the
        /// value cannot be set.
        /// </summary>
        public static bool WriteAutoRenewToRegistry(IRockwellSetupCallback pCallback)
        {           
            pCallback.WriteToLog("FTAPlugin: Begin to write FTA AutoRenew to registry.");

            string regPath = @"SOFTWARE\Rockwell Software\FactoryTalk Activation";
            string valueName = "AutoRenewalsEnabled";
            Boolean bResult = true;

            RegistryHive actRootKey = RegistryHive.LocalMachine;
            RegistryView regView = RegistryView.Registry32;
            RegistryKey baseKey = RegistryKey.OpenBaseKey(actRootKey, regView);
            if (baseKey == null)
            {
                pCallback.WriteToLog("FTAPlugin: Cannot open Registry Root Key"); 
                return false;
            }

            // CreateSubKey opens the key if it exists or creates it, with write access.
            RegistryKey regKey = baseKey.CreateSubKey(regPath);
            if (regKey == null)
            {
                pCallback.WriteToLog("FTAPlugin: Cannot create Registry key:", regPath);
                baseKey.Close();
            }
            
            if (regKey != null)
            {  
                try
                {
                    // With the DWord kind, the string "0" is converted to the number 0. A
                    // conversion or access failure is caught below and makes the result false.
                    regKey.SetValue(valueName, "0", RegistryValueKind.DWord);
                    pCallback.WriteToLog("FTAPlugin: Create ", regKey.Name, " successfully. ValueName is ",
                    valueName, " and value is 0.");
                }
                catch (Exception ex)
                {
                    pCallback.WriteToLog("FTAPlugin: Create ", regKey.Name, " failed. ValueName is ",
                    valueName, " Exception message: ", ex.Message);
                    bResult = false;
                }
                

                if(baseKey != null )
                    baseKey.Close();

                if(regKey != null)
                    regKey.Close();
            }
            return bResult;
        }

        /// <summary>
        /// Starts appName without a window and waits for it to end. Returns whether it started and
        /// finished without an exception; dwExitCode stays -1 if the process never reached exit. It
        /// resets sortOutput, so any captured server list is lost whenever a process is run.
        /// </summary>
        public static bool RunProcess(string appName, string commandLine, out int dwExitCode, bool bReadData)
        {
            bool bResult = false;
            dwExitCode = -1;
            sortOutput = new StringBuilder("");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.UseShellExecute = false; // required for redirects
            psi.CreateNoWindow = true;  // dont create window.
            psi.RedirectStandardInput = true; // redirect standard input to write to
            psi.RedirectStandardOutput = true; // redirect standard output to read from

            // An empty appName leaves FileName unset, so Start throws and the catch returns false.
            if (appName != string.Empty)
                psi.FileName = appName;

            if (!string.IsNullOrEmpty(commandLine))
                psi.Arguments = commandLine;

            try
            {
                Process p = new Process();
                p.StartInfo = psi;
                // The handler is attached before Start so that no line is missed once reading
                // begins. It fires only after BeginOutputReadLine, so nothing is captured when
                // bReadData is false.
                p.OutputDataReceived += new DataReceivedEventHandler(SortOutputHandler);
                bResult = p.Start();
                if (bReadData)
                {
                    // write entire input stream
                    StreamWriter childInput = p.StandardInput;
                    // write each line from console to stream
                    p.BeginOutputReadLine();
                    string strResults;
                    // Copies this process's console input to the child line by line, stopping at
                    // the first empty line or at end of input, where ReadLine gives null.
                    do
                    {
                        strResults = System.Console.ReadLine();
                        if (!string.IsNullOrEmpty(strResults))
                        {
                            childInput.WriteLine(strResults);
                        }
                    } while (!string.IsNullOrEmpty(strResults));
                    // Closing the child's input signals end of input, so a child that reads it can
                    // finish.
                    childInput.Close();
                }

                // Without a timeout, WaitForExit also waits until the asynchronous output has been
                // fully delivered, so sortOutput is complete after it returns.
                p.WaitForExit();
                dwExitCode = p.ExitCode;
                p.Dispose();
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Kills the licensing and activation processes by name, then stops the service through
        /// sc.exe. The exit code is logged but not acted on, and the call clears the captured
        /// server output.
        /// </summary>
        public static void StopFTAService(IRockwellSetupCallback pCallback)
        { 
            TerminateProcessByProcessName("lmgrd", pCallback);
            TerminateProcessByProcessName("FTAManager", pCallback);
            TerminateProcessByProcessName("ActivationNotifier", pCallback);
            TerminateProcessByProcessName("EasyActivate", pCallback);
            pCallback.WriteToLog("FTAPlugin: It's time to stop the FactoryTalk Activation Service.");

            string appName = "sc.exe";
            // The service name contains spaces, so it is quoted as one argument.
            string commandLine = "stop " + "\"FactoryTalk Activation Service\"";
            int dwExitCode = 0;
            FTAServerManager.RunProcess(appName, commandLine, out dwExitCode, false);

            pCallback.WriteToLog("FTAPlugin: sc.exe return code: ", dwExitCode);
        }

        /// <summary>
        /// bRetVal means the process is still running: it is false when the process is absent, and
        /// each kill attempt sets it to the negation of KillProcess. Returns true when the process
        /// was absent or killed, and false if both attempts failed or an exception occurred.
        /// </summary>
        public static bool TerminateProcessByProcessName(string processName, IRockwellSetupCallback pCallback)
        {
            // first try killing normally
            bool bRetVal = ProcessTermination.DoesProcessExist(processName);
            try
            {
                if (bRetVal)
                    bRetVal = !ProcessTermination.KillProcess(processName);
                if (bRetVal) // couldnt kill gracefully, so try harsh
                {
                    // The second attempt runs with the take-ownership privilege enabled on this
                    // process's token, and the privilege is turned off again right after.
                    EnableDisablePrivilege(true, pCallback);
                    bRetVal = !ProcessTermination.KillProcess(processName);
                    EnableDisablePrivilege(false, pCallback);
                    if(bRetVal)
                        pCallback.WriteToLog("FTAPlugin: Unable to stop ", processName); 
                }
                else
                {
                    pCallback.WriteToLog("FTAPlugin: ", processName, " stopped successfully (via message)");
                }
            }
            catch (Exception ex)
            {
                pCallback.WriteToLog("FTAPlugin: Stop Process ", processName, " error:", ex.Message);
                return false;
            }

            return !bRetVal;
        }

        /// <summary>
        /// Turns the take-ownership privilege on or off for the current process's token. Returns
        /// false when the token cannot be opened, the privilege cannot be looked up, the adjustment
        /// call fails or an exception is thrown.
        /// </summary>
        public static bool EnableDisablePrivilege(bool EnableDisable, IRockwellSetupCallback pCallback)
        {
            IntPtr tokenHandle = IntPtr.Zero;
            try
            {
                // open the process token to enable the privilege of the calling process
                Process currProcess = Process.GetCurrentProcess();
                // AdjustPrivileges is needed to change the token, and Query to read it.
                TokenAccessLevels access = TokenAccessLevels.Query | TokenAccessLevels.AdjustPrivileges;
                bool bRet = OpenProcessToken(currProcess.Handle, access, out tokenHandle);
                if (!bRet)
                    // unable to adjust the privilege
                    return false;
                TOKEN_PRIVILEGES tokenPrivileges = new TOKEN_PRIVILEGES();
                tokenPrivileges.PrivilegeCount = 1;
                tokenPrivileges.Privileges = new LUID_AND_ATTRIBUTES[1];

                LUID uid = new LUID();
                bRet = LookupPrivilegeValue(null, "SeTakeOwnershipPrivilege", out uid);
                if (!bRet) return false; // unable to lookup privilege value

                tokenPrivileges.Privileges[0].LUID = uid;
                // 2 is the enabled flag; 0 clears it, which disables the privilege.
                tokenPrivileges.Privileges[0].Attributes = (uint)(EnableDisable ? 2 : 0);
                // No previous state is captured, so nothing is restored automatically; callers
                // make a matching disable call after use.
                bRet = AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivileges, 256, IntPtr.Zero, IntPtr.Zero);
                if (!bRet)
                {
                    return false; // unable to adjust the privilege   
                }
            }
            catch (Exception ex)
            {
                pCallback.WriteToLog("FTAPlugin: EnableDisablePrivilege failed with exception: ", ex.Message);
                return false;
            }
            finally
            {
                // Once opened, the token handle is closed on every path, including the early
                // returns.
                if (tokenHandle != IntPtr.Zero)
                    CloseHandle(tokenHandle);
            }

            return true;
        }

    }
}
