/*
 * Adds folder access rules, checks a downloaded package against its catalog entry, reads file
 * sizes without throwing and downloads to temporary files. Both permission methods resolve an
 * identity and pass it to SetPermissions, which adds one inheritable rule and writes the folder's
 * ACL back. FileExistsAndIsValid takes the path and the checksum test from UpdateInfo.
 * DownloadToTempFile returns a path only when the download succeeds.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using PrisaRix.Core.Drivers.Models;

namespace PrisaRix.Core {
    public static class FileUtils {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #region Permissions

        public static void SetNtfsPermissionsForEveryone(string path, FileSystemRights rights, AccessControlType controlType) {
            // WorldSid is the Everyone group, found by SID rather than by a name that varies with
            // the system language.
            SetPermissions(new SecurityIdentifier(WellKnownSidType.WorldSid, null), path, rights, controlType);
        }

        public static void SetNtfsPermissions(string userName, string path, FileSystemRights rights, AccessControlType controlType) {
            SetPermissions(new NTAccount(userName), path, rights, controlType);
        }

        /// <summary>
        /// Adds an inherited access rule to a folder. File systems without ACLs (Mono on Unix) keep the folder as it is.
        /// </summary>
        private static void SetPermissions(IdentityReference identity, string path, FileSystemRights rights, AccessControlType controlType) {
            // Only the two unsupported-platform exceptions are caught; others, such as access
            // denied, reach the caller.
            try {
                var directory = new DirectoryInfo(path);
                DirectorySecurity security = directory.GetAccessControl();
                // These inheritance flags with PropagationFlags.None apply the rule to the folder,
                // its subfolders and its files.
                security.AddAccessRule(new FileSystemAccessRule(identity, rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
                directory.SetAccessControl(security);
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NotImplementedException) {
                Log.InfoFormat("Access rules are not supported here; {0} keeps its permissions: {1}", path, ex.Message);
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// The package file is downloaded, has the catalog's size and matches the catalog's checksum.
        /// </summary>
        public static bool FileExistsAndIsValid(SystemUpdateInfo.UpdateInfo pnpDevice) {
            long expectedSize;
            var file = new FileInfo(pnpDevice.LocalDestinationFile);
            // A size that does not parse as a long, such as null or "12 MB", skips the size test,
            // while "2048" needs a 2048-byte file. The MD5 hash runs last, only after the cheaper
            // tests pass.
            return file.Exists
                   && (!long.TryParse(pnpDevice.size, out expectedSize) || file.Length == expectedSize)
                   && pnpDevice.MatchesExpectedHash();
        }

        public static long? SafeNullableFileSize(string path) {
            try {
                var file = new FileInfo(path);
                // A missing file gives null rather than 0, so callers can tell it from an empty
                // file.
                return file.Exists ? file.Length : (long?)null;
            }
            catch (Exception) {
                return null;
            }
        }

        public static string DownloadToTempFile(string uri) {
            return DownloadToTempFile(new Uri(uri));
        }

        /// <summary>
        /// Downloads to a new temporary file and returns its path.
        /// </summary>
        public static string DownloadToTempFile(Uri uri) {
            string path = Path.GetTempFileName();
            try {
                using (var client = new PrisaRixWebClient()) {
                    client.DownloadFile(uri, path);
                }
                return path;
            }
            catch (Exception) {
                // GetTempFileName created the file, so a failed download would otherwise leave it
                // behind.
                File.Delete(path);
                throw;
            }
        }

        #endregion
    }

    /// <summary>
    /// The web client the product reads the update server with.
    /// </summary>
    public class PrisaRixWebClient : System.Net.WebClient {
    }
}
