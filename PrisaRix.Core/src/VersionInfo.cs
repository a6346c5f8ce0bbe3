using System;
using System.Text.RegularExpressions;

namespace PrisaRix.Core {
    /// <summary>
    /// An application version such as "2.10.1".
    /// </summary>
    public class AppVersionInfo {
        private readonly string _version;

        public AppVersionInfo(string version) {
            _version = version;
        }

        public bool IsLessThan(string otherVersion) {
            return Compare(_version, otherVersion) < 0;
        }

        /// <summary>
        /// Compares two versions part by part: runs of digits as numbers, runs of letters as text, so
        /// "2.9" &lt; "2.10" and "A05" &lt; "A07".
        /// </summary>
        internal static int Compare(string a, string b) {
            MatchCollection left = Regex.Matches(a ?? string.Empty, @"\d+|[A-Za-z]+");
            MatchCollection right = Regex.Matches(b ?? string.Empty, @"\d+|[A-Za-z]+");
            for (int i = 0; i < Math.Max(left.Count, right.Count); i++) {
                if (i >= left.Count)
                    return -1;
                if (i >= right.Count)
                    return 1;
                long x, y;
                int result = long.TryParse(left[i].Value, out x) && long.TryParse(right[i].Value, out y)
                    ? x.CompareTo(y)
                    : string.Compare(left[i].Value, right[i].Value, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return result;
            }
            return 0;
        }
    }

    /// <summary>
    /// A BIOS revision such as "A05".
    /// </summary>
    public class BiosVersion {
        private readonly string _version;

        public BiosVersion(string version) {
            _version = version;
        }

        public Comp CompareTo(BiosVersion other) {
            int result = AppVersionInfo.Compare(_version, other._version);
            return result < 0 ? Comp.L_THAN : result > 0 ? Comp.G_THAN : Comp.E_TO;
        }
    }
}
