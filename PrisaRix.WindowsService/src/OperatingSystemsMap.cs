/*
 * Holds a fixed table that pairs each short OS code with an architecture string and with major and
 * minor version strings. The table is built once, when OperatingSystemsMap is first used, and is
 * exposed through a static property.
 */
using System.Collections.Generic;

namespace PrisaRix.WindowsService
{
    public class OperatingSystemsMap
    {
        /// <summary>
        /// Entries that share a major and minor version differ only in architecture: three share
        /// 5.1 and the rest come in pairs. A version alone therefore does not pick one code;
        /// matching needs the architecture too.
        /// </summary>
        private static readonly List<OperatingSystem> _operatingSystems =
            new List<OperatingSystem> { new OperatingSystem("WXPH", "x86", "5", "1"),
                                        new OperatingSystem("WXPX", "x64", "5", "1"),
                                        new OperatingSystem("WW1P6", "IA64", "5", "1"),

                                        new OperatingSystem("WNET", "x86", "5", "2"),
                                        new OperatingSystem("Wx64", "x64", "5", "2"),

                                        new OperatingSystem("WLH", "x86", "6", "0"),
                                        new OperatingSystem("WV64", "x64", "6", "0"),

                                        new OperatingSystem("W732", "x86", "6", "1"),
                                        new OperatingSystem("W764", "x64", "6", "1"),

                                        new OperatingSystem("W832", "x86", "6", "2"),
                                        new OperatingSystem("W864", "x64", "6", "2"),

                                        new OperatingSystem("WB32", "x86", "6", "3"),
                                        new OperatingSystem("WB64", "x64", "6", "3")
            };

        /// <summary>
        /// Returns the single shared list itself, not a copy, in declaration order.
        /// </summary>
        public static List<OperatingSystem> OperatingSystems
        {
            get
            {
                return _operatingSystems;
            }
        }
    }

    public class OperatingSystem
    {
        /// <summary>
        /// Stores the arguments as given, with no checks, so null or empty values pass through
        /// unchanged.
        /// </summary>
        public OperatingSystem(string osCode, string architecture, string majorVersion, string minorVersion)
        {
            OSCode = osCode;
            Architecture = architecture;
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        /// <summary>
        /// Each setter is private, so values are fixed once the constructor runs; versions stay
        /// strings, such as "6" and "1".
        /// </summary>
        public string OSCode { get; private set; }
        public string Architecture { get; private set; }
        public string MajorVersion { get; private set; }
        public string MinorVersion { get; private set; }
    }
}
