/*
 * Reads a version number and a build timestamp out of a product-version string that
 * AppProductVersionProperties parses into named properties. The constructor does the parsing and
 * fills VersionNumber and VersionDateTime only when at least one property came out; otherwise they
 * keep their defaults of an empty string and null. Any lookup, cast or date conversion that fails
 * is swallowed and leaves that value at its default.
 */
using System;

namespace UpdatePackage
{
    public class SoftwareVersion
    {
        private AppProductVersionProperties appProductVersionProperties;

        private string versionNumber = string.Empty;
        /// <summary>
        /// Keys are matched with spaces removed and upper-cased, so this holds "PRODUCTVERSION";
        /// the date and time keys below become "BUILDDATE" and "BUILDTIME".
        /// </summary>
        private readonly string versionNumber_PropertyName = "Product Version".Replace(" ", "").ToUpper();

        private DateTime? versionDateTime = null;
        private readonly string versionDate_PropertyName = "Build Date".Replace(" ", "").ToUpper();
        private readonly string versionTime_PropertyName = "Build Time".Replace(" ", "").ToUpper();

        public SoftwareVersion(string AppProductVersion)
        {
            appProductVersionProperties = new AppProductVersionProperties(AppProductVersion);

            if (appProductVersionProperties.Properties != null && appProductVersionProperties.Properties.Count > 0)
            {
                set_versionNumber();
                set_versionDateTime();
            }
        }

        public string VersionNumber
        {
            get { return versionNumber; }
        }

        public DateTime? VersionDateTime
        {
            get { return versionDateTime; }
        }

        private void set_versionNumber()
        {
            if (appProductVersionProperties.Properties.ContainsKey(versionNumber_PropertyName))
            {
                try
                {
                    // The cast throws when the stored value is not a string, and the catch then
                    // keeps versionNumber empty.
                    versionNumber = (string)appProductVersionProperties.Properties[versionNumber_PropertyName];
                }
                catch
                {
                    // just move on
                }
            }
        }
        
        private void set_versionDateTime()
        {
            if (!appProductVersionProperties.Properties.ContainsKey(versionDate_PropertyName)) return;
            
            string yearMonthDayValue = string.Empty;
            try
            {
                yearMonthDayValue = (string)appProductVersionProperties.Properties[versionDate_PropertyName];
            }
            catch
            {
                // just move on
            }
            // Without a usable build date no timestamp is produced at all, even when a build time
            // is present.
            if (string.IsNullOrEmpty(yearMonthDayValue)) return;

            string hourMinuteSecondValue = string.Empty;
            if (appProductVersionProperties.Properties.ContainsKey(versionTime_PropertyName))
            {
                try
                {
                    hourMinuteSecondValue = (string)appProductVersionProperties.Properties[versionTime_PropertyName];
                }
                catch
                {
                    // just move on
                }
            }

            try
            {
                // Convert.ToDateTime parses with the current culture; a date alone yields midnight
                // of that day, while a date and time are joined with one space, so a time of
                // "14:30:00" gives 14:30 on that date. A string that cannot be parsed leaves
                // versionDateTime null.
                if (string.IsNullOrEmpty(hourMinuteSecondValue))
                    versionDateTime = Convert.ToDateTime(yearMonthDayValue);
                else
                    versionDateTime = Convert.ToDateTime(yearMonthDayValue + " " + hourMinuteSecondValue);
            }
            catch
            {
                // just move on
            }
        }
    }
}
