/*
 * Wraps SRSetRestorePointW from srclient.dll, using two marshaled structs for the request and the
 * returned status. A caller begins a change with StartRestorePoint, keeps the sequence number it
 * returns, and later passes that number to EndRestorePoint or CancelRestorePoint. Both share
 * SetEnd and differ only in the restore point type sent. Failures are logged with the native
 * status code and reported as 0 or false, not thrown.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace PrisaRix.Core {
    /// <summary>
    /// System Restore points around a driver installation (srclient SRSetRestorePoint): Start opens one and returns
    /// its sequence number (0 when none was made), End keeps it, Cancel discards it.
    /// </summary>
    public static class SystemRestore {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Event and restore point type codes passed to the native call; they must hold the values
        /// srclient expects.
        /// </summary>
        private const int BEGIN_SYSTEM_CHANGE = 100;
        private const int END_SYSTEM_CHANGE = 101;
        private const int DEVICE_DRIVER_INSTALL = 10;
        private const int CANCELLED_OPERATION = 13;
        /// <summary>
        /// Length of the description buffer in characters; ByValTStr marshaling cuts a longer
        /// description to fit.
        /// </summary>
        private const int MAX_DESC_W = 256;

        /// <summary>
        /// Pack = 1 lays the fields out with no padding, so llSequenceNumber sits at byte offset 8
        /// right after the two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct RESTOREPOINTINFO {
            public int dwEventType;
            public int dwRestorePtType;
            public long llSequenceNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_DESC_W)]
            public string szDescription;
        }

        /// <summary>
        /// With Pack = 1 the sequence number sits at byte offset 4, directly after nStatus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct STATEMGRSTATUS {
            public int nStatus;
            public long llSequenceNumber;
        }

        [DllImport("srclient.dll", EntryPoint = "SRSetRestorePointW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SRSetRestorePoint(ref RESTOREPOINTINFO restorePtSpec, out STATEMGRSTATUS status);

        /// <summary>
        /// A begin request passes sequence number 0 and reads the number assigned to the new
        /// restore point from status; callers keep it for EndRestorePoint or CancelRestorePoint.
        /// </summary>
        public static long StartRestorePoint(string description) {
            var info = new RESTOREPOINTINFO {
                dwEventType = BEGIN_SYSTEM_CHANGE,
                dwRestorePtType = DEVICE_DRIVER_INSTALL,
                llSequenceNumber = 0,
                szDescription = description
            };
            STATEMGRSTATUS status;
            // On failure nStatus carries the status code, which is logged before 0 is returned.
            if (!SRSetRestorePoint(ref info, out status)) {
                Log.WarnFormat("SRSetRestorePoint (begin '{0}') failed: {1}", description, status.nStatus);
                return 0;
            }
            return status.llSequenceNumber;
        }

        public static bool EndRestorePoint(long sequenceNumber) {
            return SetEnd(sequenceNumber, DEVICE_DRIVER_INSTALL);
        }

        public static bool CancelRestorePoint(long sequenceNumber) {
            return SetEnd(sequenceNumber, CANCELLED_OPERATION);
        }

        /// <summary>
        /// Sends END_SYSTEM_CHANGE with the number from StartRestorePoint; DEVICE_DRIVER_INSTALL
        /// keeps that restore point and CANCELLED_OPERATION discards it.
        /// </summary>
        private static bool SetEnd(long sequenceNumber, int restorePointType) {
            var info = new RESTOREPOINTINFO {
                dwEventType = END_SYSTEM_CHANGE,
                dwRestorePtType = restorePointType,
                llSequenceNumber = sequenceNumber,
                szDescription = string.Empty
            };
            STATEMGRSTATUS status;
            if (!SRSetRestorePoint(ref info, out status)) {
                Log.WarnFormat("SRSetRestorePoint (end {0}, type {1}) failed: {2}", sequenceNumber, restorePointType, status.nStatus);
                return false;
            }
            return true;
        }
    }
}
