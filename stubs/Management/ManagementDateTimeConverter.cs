// Stand-in for System.Management.ManagementDateTimeConverter: converts a WMI (DMTF) datetime
// "yyyyMMddHHmmss.ffffff+UUU" (UUU = UTC offset in minutes; '*' marks an unused field) to local time.
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException("dmtfDate");

            DateTime value;
            try
            {
                value = new DateTime(
                    Field(dmtfDate, 0, 4, DateTime.MinValue.Year),
                    Field(dmtfDate, 4, 2, DateTime.MinValue.Month),
                    Field(dmtfDate, 6, 2, DateTime.MinValue.Day),
                    Field(dmtfDate, 8, 2, 0),
                    Field(dmtfDate, 10, 2, 0),
                    Field(dmtfDate, 12, 2, 0),
                    DateTimeKind.Local).AddTicks(Field(dmtfDate, 15, 6, 0) * 10L);
            }
            catch (Exception)
            {
                throw new ArgumentOutOfRangeException("dmtfDate");
            }

            if (dmtfDate.Substring(22, 3) != "***")
            {
                int offsetMinutes = Field(dmtfDate, 22, 3, 0) * (dmtfDate[21] == '-' ? -1 : 1);
                long localOffsetMinutes = (long)TimeZone.CurrentTimeZone.GetUtcOffset(value).TotalMinutes;
                value = value.AddMinutes(localOffsetMinutes - offsetMinutes);
            }
            return value;
        }

        private static int Field(string dmtf, int start, int length, int unset)
        {
            string text = dmtf.Substring(start, length);
            if (text == new string('*', length))
                return unset;
            return int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
