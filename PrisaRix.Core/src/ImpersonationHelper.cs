/*
 * Starts programs inside the console user's session from a service: it takes that session's user
 * token and calls CreateProcessAsUser on the interactive desktop. Both public launchers go through
 * StartInUserSession. It either returns as soon as the process starts (the tray app) or blocks
 * until the process exits and reports its exit code (installers). GetIdentityOfProcess is
 * separate: it opens a process's token to build a WindowsIdentity. Each native handle opened here
 * is closed within the same method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using log4net;

namespace PrisaRix.Core {
    /// <summary>
    /// Runs programs for the interactive user from the service (LocalSystem, session 0): the tray app at start and
    /// installers that need the user's desktop. Both need a user logged on at the console; without one they
    /// return false.
    /// </summary>
    public static class ImpersonationHelper {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private const string TrayAppFileName = "ElveTra.exe";
        private const string TrayAppArguments = "/fromservice";
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console.
        /// </summary>
        private const uint NoSession = 0xFFFFFFFF;
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Shares the bit pattern of INFINITE but is a return value of WaitForSingleObject, not an
        /// argument.
        /// </summary>
        private const uint WAIT_FAILED = 0xFFFFFFFF;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        private const uint CREATE_NEW_CONSOLE = 0x00000010;
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// Duplicate access is requested alongside query because the WindowsIdentity constructor
        /// duplicates the token it is given.
        /// </summary>
        private const uint TOKEN_DUPLICATE = 0x0002;

        #region Native

        /// <summary>
        /// Unicode to match the W entry point; field order and sizes must mirror the native struct,
        /// since cb is set from the marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Both handles belong to the caller and must be closed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Succeeds only for a caller running as LocalSystem with the TCB privilege.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        #region Public methods

        /// <summary>
        /// Starts the tray app (next to the service's executable) with /fromservice on the console user's desktop.
        /// </summary>
        public static bool LaunchDefaultTrayApp() {
            // The tray app must sit in the same folder as the service's executable.
            string trayApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TrayAppFileName);
            var startInfo = new ProcessStartInfo {
                FileName = trayApp,
                Arguments = TrayAppArguments,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            int exitCode;
            // The exit code is never set when not waiting, so it stays -1 and is ignored.
            bool launched = StartInUserSession(startInfo, false, out exitCode);
            Log.InfoFormat("Launch of tray app {0}: {1}", trayApp, launched ? "started" : "not started");
            return launched;
        }

        /// <summary>
        /// Runs an installer on the console user's desktop and waits for it. False when it could not be started
        /// (no user session); exitCode is then -1.
        /// </summary>
        public static bool InstallInteractively(ProcessStartInfo startInfo, out int exitCode) {
            return StartInUserSession(startInfo, true, out exitCode);
        }

        /// <summary>
        /// The Windows identity that runs a process, or null when its token cannot be read.
        /// </summary>
        public static WindowsIdentity GetIdentityOfProcess(int processId) {
            // Fails with a zero handle when the process has exited or access is denied.
            IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId);
            if (process == IntPtr.Zero) {
                Log.WarnFormat("OpenProcess({0}) failed: {1}", processId, Marshal.GetLastWin32Error());
                return null;
            }
            try {
                IntPtr token;
                if (!OpenProcessToken(process, TOKEN_QUERY | TOKEN_DUPLICATE, out token)) {
                    Log.WarnFormat("OpenProcessToken({0}) failed: {1}", processId, Marshal.GetLastWin32Error());
                    return null;
                }
                try {
                    // The identity holds its own duplicate, so closing the token afterwards leaves
                    // it usable.
                    return new WindowsIdentity(token);
                }
                catch (Exception ex) {
                    Log.WarnFormat("No identity for the token of process {0}: {1}", processId, ex.Message);
                    return null;
                }
                finally {
                    CloseHandle(token);
                }
            }
            finally {
                CloseHandle(process);
            }
        }

        #endregion

        #region Private methods

        private static bool StartInUserSession(ProcessStartInfo startInfo, bool waitForExit, out int exitCode) {
            // Set first so every early return reports -1.
            exitCode = -1;
            uint sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == NoSession) {
                Log.InfoFormat("No user session at the console; not starting {0}", startInfo.FileName);
                return false;
            }

            IntPtr userToken;
            // Fails when the console session has no logged-on user, such as at the logon screen.
            if (!WTSQueryUserToken(sessionId, out userToken)) {
                Log.InfoFormat("No user token for console session {0} (error {1}); not starting {2}", sessionId, Marshal.GetLastWin32Error(), startInfo.FileName);
                return false;
            }

            try {
                // Names the interactive window station and its default desktop; without it the new
                // process would not appear to the user.
                var startup = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                startup.cb = Marshal.SizeOf(startup);
                // With no application name, Windows takes the program from the command line's
                // first token, so the path is quoted. C:\Program Files\x.exe with /s becomes
                // "C:\Program Files\x.exe" /s instead of splitting at the space.
                string commandLine = "\"" + startInfo.FileName + "\"" + (string.IsNullOrEmpty(startInfo.Arguments) ? string.Empty : " " + startInfo.Arguments);
                // Null makes the child start in the service's current directory.
                string directory = string.IsNullOrEmpty(startInfo.WorkingDirectory) ? null : startInfo.WorkingDirectory;
                PROCESS_INFORMATION process;
                // Handles are not inherited, and the zero environment block gives the child the
                // service's environment rather than the user's.
                if (!CreateProcessAsUser(userToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE,
                        IntPtr.Zero, directory, ref startup, out process)) {
                    Log.ErrorFormat("CreateProcessAsUser({0}) in session {1} failed: {2}", commandLine, sessionId, Marshal.GetLastWin32Error());
                    return false;
                }

                Log.InfoFormat("Started {0} in session {1} (process {2})", commandLine, sessionId, process.dwProcessId);
                bool result = true;
                if (waitForExit) {
                    // Waits with no timeout, so an installer that never exits blocks the caller.
                    // When the wait fails, the exit code is not read and stays -1.
                    if (WaitForSingleObject(process.hProcess, INFINITE) == WAIT_FAILED || !GetExitCodeProcess(process.hProcess, out exitCode)) {
                        Log.ErrorFormat("Unable to wait for process {0}: {1}", process.dwProcessId, Marshal.GetLastWin32Error());
                        result = false;
                    }
                }
                // The handles are released whether or not the caller waited; closing them does not
                // end the process.
                CloseHandle(process.hThread);
                CloseHandle(process.hProcess);
                return result;
            }
            finally {
                // Released on every path after the token was obtained, including a failed start.
                CloseHandle(userToken);
            }
        }

        #endregion
    }
}
