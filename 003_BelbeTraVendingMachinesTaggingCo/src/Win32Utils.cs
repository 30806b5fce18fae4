/*
 * Wraps Windows calls the kiosk needs: a forced power-off or reboot, an internet check through
 * wininet, and a hardware inventory from WMI. DoExitWin first enables the shutdown privilege on
 * the process token, then calls ExitWindowsEx. GetSystemInfo fills a SystemInfo that
 * isCPUVideoEnable compares, field by field, with a required minimum and a list of rejected
 * processor names.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;
using log4net;

namespace BelbeTra.VendingMachines.Tagging.Core {
    public class Win32Utils {
        // Describing Token Privileges structure.
        private const int SE_PRIVILEGE_ENABLED = 2;
        private const int TOKEN_QUERY = 8;
        private const int TOKEN_ADJUST_PRIVILEGES = 32;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// Flags for ExitWindowsEx. The public methods combine FORCE with POWEROFF or REBOOT.
        /// </summary>
        private const int EWX_LOGOFF = 0x00000000;
        private const int EWX_SHUTDOWN = 0x00000001;
        private const int EWX_REBOOT = 0x00000002;
        private const int EWX_FORCE = 0x00000004;
        private const int EWX_POWEROFF = 0x00000008;
        private const int EWX_FORCEIFHUNG = 0x00000010;

        /// <summary>
        /// Laid out as a TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES entry. Pack = 1 keeps the
        /// 64-bit Luid right after Count, with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int description, int reservedValue);


        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool ExitWindowsEx(int flg, int rea);

        private static void DoExitWin(int flg) {
            bool ok;
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            // The token is opened with adjust and query rights, the LUID of the shutdown privilege
            // is looked up, and that privilege is enabled. ExitWindowsEx needs it enabled to power
            // off or reboot.
            ok = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            ok = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            // A length of 0 and null pointers mean the previous privilege state is not returned.
            ok = AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            CloseHandle(htok);
            ok = ExitWindowsEx(flg, 0);
        }

        public static void ShutDown() {
            // EWX_FORCE closes applications without asking them, so unsaved work in them is lost.
            DoExitWin(EWX_POWEROFF | EWX_FORCE);
        }

        public static void Restart() {
            DoExitWin(EWX_REBOOT | EWX_FORCE);
        }

        /// <summary>
        /// Check if internet connection is available
        /// </summary>
        public static bool CheckInternet() {
            int desc;
            // The connection flags written to desc are discarded, and only the boolean result is
            // returned.
            return InternetGetConnectedState(out desc, 0);
        }

        public static SystemInfo GetSystemInfo() {
            try {
                SystemInfo result = new SystemInfo();

                // Each processor row overwrites the fields, so on a machine with several sockets
                // the last row wins. MaxClockSpeed is in MHz, so 3400 becomes 3.4.
                foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_Processor").Get()) {
                    result.ClockSpeed = ((uint)mo["MaxClockSpeed"]) / 1000.0f;
                    result.CoreQty = (uint)mo["NumberOfCores"];
                    result.LogicalCoreQty = (uint)mo["NumberOfLogicalProcessors"];
                    result.ProcessorFamily = (ushort)mo["Family"];
                    result.ProcessorName = mo["Name"].ToString();
                }

                foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_PhysicalMemory").Get()) {
                    // Capacity in bytes is divided by 1e9 and summed over the modules: two modules
                    // of 8589934592 bytes give about 17.18.
                    result.Memory += (ulong)mo["Capacity"] / 1e9;
                }
                return result;
            } catch {
                return new SystemInfo(0.0f, 0, 0, string.Empty, 0);
            }
        }

        /// <summary>
        /// True only when each measured value meets the minimum and no rejected name occurs in the
        /// processor name. An exception, such as one from a null RejectedNames or ProcessorName,
        /// gives false, so a requirement built with the parameterless constructor never passes.
        /// </summary>
        public static bool isCPUVideoEnable(SystemInfo requirement, SystemInfo current) {
            try {
                return current.ClockSpeed >= requirement.ClockSpeed && current.CoreQty >= requirement.CoreQty && current.LogicalCoreQty >= requirement.LogicalCoreQty && !IsProcessorRejectedByName(current.ProcessorName, requirement.RejectedNames) && current.Memory >= requirement.Memory;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A case-insensitive substring test that skips blank entries and trims the others. With
        /// "abc, xyz" split at its commas, a processor named "ABC Quad" is rejected.
        /// </summary>
        private static bool IsProcessorRejectedByName(string currentProcessorName, string[] rejectedNames) {
            bool result = false;
            var current = currentProcessorName.ToLower();
            foreach (string name in rejectedNames) {
                if (string.IsNullOrWhiteSpace(name)) {
                    continue;
                }
                result |= current.IndexOf(name.ToLower().Trim()) != -1;
            }
            return result;
        }

        public static bool isCPUVideoEnable(SystemInfo requirement) {
            try {
                SystemInfo current = Win32Utils.GetSystemInfo();
                return isCPUVideoEnable(requirement, current);
            } catch {
                return false;
            }
        }

        public class SystemInfo {
            public SystemInfo() { }

            /// <summary>
            /// rejectedNames is a comma-separated list. An empty string yields one empty entry,
            /// which the name check skips.
            /// </summary>
            public SystemInfo(float clockSpeed, uint coreQty, uint logicalCoreQty, string rejectedNames, double memory) {
                ClockSpeed = clockSpeed;
                CoreQty = coreQty;
                LogicalCoreQty = logicalCoreQty;
                RejectedNames = rejectedNames.Split(',').ToArray();
                Memory = memory;
            }

            public float ClockSpeed { get; set; }
            public uint CoreQty { get; set; }
            public uint LogicalCoreQty { get; set; }
            public string[] RejectedNames { get; set; }
            public ushort ProcessorFamily { get; set; }
            public double Memory { get; set; }

            public string ProcessorName { get; set; }
        }
    }
}
