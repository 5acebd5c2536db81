/*
 * Parses one version string into a table of named properties. The string holds bracketed "name ->
 * value" segments joined by "] - [". The constructor parses at once and Properties exposes the
 * result. Properties stays null when the input is null, blank or yields no segments.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace InstallMSSQLandDB
{
    class AppProductVersionProperties
    {
        private Hashtable properties;

        /// <summary>
        /// Split token between segments; the outer brackets of the first and last segments survive
        /// the split and are stripped later.
        /// </summary>
        readonly string[] separatorBetweenProperties = new string[] { "] - [" };
        readonly string[] separatorBetweenPropertyAndValue = new string[] { " -> " };

        /// <summary>
        /// Convert string to properties of version.
        /// Example:  -(AppProductVersion) = " Version [1.1.8777] - [№Версии -> 1.4.0] - [НомерСборки -> 1] - [ДатаВерсии -> 10-01-2015] - [ДатаСборки -> 07-01-2015] - [Статус -> Test] - [ИзмененияВерсии -> скрипты добавлены файлы] "
        /// </summary>
        /// <param name="AppProductVersion"></param>
        public AppProductVersionProperties(string AppProductVersion)
        {
            set(AppProductVersion);
        }

        /// <summary>
        /// Null when parsing stopped early; otherwise a possibly empty table keyed by normalised,
        /// upper-case names.
        /// </summary>
        public Hashtable Properties
        {
            get
            {
                return properties;
            }
        }

        private void set(string AppProductVersion)
        {
            if (String.IsNullOrEmpty(AppProductVersion))
                return;

            if (String.IsNullOrEmpty(AppProductVersion.Replace(" ", "")))
                return;

            //" Version [1.1.8777] - [№Версии -> 1.4.0] - [НомерСборки -> 1] - [ДатаВерсии -> 10-01-2015] - [ДатаСборки -> 07-01-2015] - [Статус -> Test] - [ИзмененияВерсии -> скрипты добавлены файлы] "

            string[] aProperties = AppProductVersion.Split(this.separatorBetweenProperties, StringSplitOptions.RemoveEmptyEntries);

            if (aProperties.Length == 0)
                return;

            // Created only once the input has segments, so callers must check for null before
            // reading.
            properties = new Hashtable();

            foreach (String pair in aProperties)
            {
                if (String.IsNullOrEmpty(pair))
                {
                    continue;
                }
                if (String.IsNullOrEmpty(pair.Replace(" ", "")))
                {
                    continue;
                }
                // A value that contains " -> " itself splits into three parts and is dropped by
                // the length check. The leading "Version [x.y.z" segment has no separator and is
                // skipped the same way.
                String[] property = pair.Split(this.separatorBetweenPropertyAndValue, StringSplitOptions.RemoveEmptyEntries);

                if (property.Length != 2)
                {
                    continue;
                }

                if (String.IsNullOrEmpty(property[0]))
                {
                    continue;
                }
                if (String.IsNullOrEmpty(property[0].Replace(" ", "")))
                {
                    continue;
                }
                if (String.IsNullOrEmpty(property[1]))
                {
                    continue;
                }
                if (String.IsNullOrEmpty(property[1].Replace(" ", "")))
                {
                    continue;
                }

                // Example: "Status -> Test] " becomes the key "STATUS" and the value "Test".
                // Hashtable.Add throws ArgumentException when a second segment normalises to the
                // same key.
                this.properties.Add(property[0].ToUpper().Replace(" ", "").Replace("[", "").Replace("]", ""), property[1].Trim().Replace("[", "").Replace("]", ""));
            }
        }
    }
}
