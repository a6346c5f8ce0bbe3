/*
 * Parses dotted numeric version strings into a list of integers and orders them part by part. The
 * text must be digits, a dot and digits, optionally followed by more dot groups, and anything
 * else, including empty text, becomes 0.0.0. Major, Minor and Revision read fixed positions, and
 * ToString joins the parts back together with dots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrisaRix.WindowsService.Scanning
{
    public class Version : IComparable<Version>
    {
        /// <summary>
        /// At least two numeric parts are required, so "10" and "1.2a" fail and become 0.0.0.
        /// IgnoreCase has no effect, since the pattern has only digits and dots.
        /// </summary>
        private const string VenderVersionRegex = @"^\d+\.\d+(\.\d+)*$";

        private List<int> _versionParts;

        public List<int> VersionParts
        {
            get { return _versionParts; }
            private set { _versionParts = value; }
        }

        public int Major
        {
            get { return VersionParts[0]; }
        }

        public int Minor
        {
            get { return VersionParts[1]; }
        }

        /// <summary>
        /// A two-part version such as 1.2 has no third entry, so reading Revision throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int Revision
        {
            get { return VersionParts[2]; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Every part except the last is followed by a dot, so [10, 0, 19045] prints as
            // 10.0.19045.
            for (int i = 0; i < VersionParts.Count; i++)
            {
                if (i < VersionParts.Count - 1)
                {
                    sb.Append(string.Format("{0}.", VersionParts[i]));
                }
                else
                {
                    sb.Append(VersionParts[i]);
                }
            }

            return sb.ToString();
        }

        public Version(string version)
        {
            Parse(version);
        }

        /// <summary>
        /// A longer version wins when the shared prefix is equal, so "1.0.0" is greater than "1.0"
        /// and "1.0" is less than "1.0.0".
        /// </summary>
        public int CompareTo(Version other)
        {
            // Parts are compared left to right as numbers, so 1.10 is greater than 1.9. A null
            // other throws when other.VersionParts is read.
            for (int i = 0; i < VersionParts.Count; i++)
            {
                if (other.VersionParts.Count > i)
                {
                    if (VersionParts[i] > other.VersionParts[i])
                        return 1;
                    else if (VersionParts[i] < other.VersionParts[i])
                        return -1;
                }
                else
                {
                    return 1;
                }
            }
            return VersionParts.Count < other.VersionParts.Count ? -1 : 0;
        }

        private void Parse(string version)
        {
            VersionParts = new List<int>();

            if (Regex.IsMatch(version, VenderVersionRegex, RegexOptions.IgnoreCase))
            {
                string[] parts = version.Split('.');

                foreach (string part in parts)
                {
                    VersionParts.Add(TryParseInt(part));
                }
            }
            else
            {
                VersionParts.AddRange(new int[] { 0, 0, 0 });
            }
        }

        /// <summary>
        /// After the regex check, only an overflow can make TryParse fail, so a part such as
        /// 99999999999 becomes 0.
        /// </summary>
        private static int TryParseInt(string toParse)
        {
            int result;

            return int.TryParse(toParse, out result) ? result : 0;
        }
    }
}
