/*
 * Runs the update-package library without a database server. Each test writes an updateInfo.xml
 * description and loads it through Package, or builds an encrypted .bpu archive with PackageFile
 * and opens it through UpdatePackage, or runs the version, hash and file-listing helpers on files
 * made on disk. xUnit creates one instance per test, so every test gets its own GUID-named folder
 * under the system temp path, created in the constructor and removed recursively in Dispose.
 * Failures are checked through the errors list, which the registered event handlers fill with
 * every message raised with a false status, so errors.Last() is the latest failure reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;
using UpdatePackage;
using Xunit;

namespace Tests
{
    /// <summary>Library jobs that need no SQL server (PLAN jobs 13 and 21).</summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Every file a test writes, including extracted package folders, lives below this folder,
        /// so Dispose can remove everything in one recursive delete.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "lib_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled only with messages whose status argument is false. Tests assert that it is empty,
        /// or that its last entry names the failing item.
        /// </summary>
        readonly List<string> errors = new List<string>();

        public LibraryTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The valid description that each load case starts from. The bad-input cases change it
        /// with string.Replace, which replaces every occurrence, so each searched substring must
        /// appear in it exactly once as written. The two script files are listed with number 2
        /// before number 1, so loading must sort them.
        /// </summary>
        const string GoodXml =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<updateInfo>\n" +
            " <Software VersionNumber=\"1.4.0\" VersionDateTime=\"12.03.2024 10:20:30\" FolderName=\"Software\" ClearBeforeUpdate=\"false\" ModuleBuild=\"true\">\n" +
            "  <AddFolders Count=\"1\"><AddFolder Name=\"bin\"/></AddFolders>\n" +
            "  <AddFiles Count=\"1\"><AddFile Name=\"bin/app.exe\" LastWriteTime=\"01.02.2024 08:00:00\" Length=\"3\" Hash=\"H0\"/></AddFiles>\n" +
            " </Software>\n" +
            " <Database VersionNumber=\"2.1\" VersionDate=\"13.03.2024\" FolderName=\"Database\" uploadScriptFiles=\"false\">\n" +
            "  <ScriptsFiles Count=\"2\">\n" +
            "   <ScriptFile Name=\"0002-PROC-FOIS_скрипт.sql\" Number=\"2\" Type=\"PROC\" Database=\"FOIS\" LastWriteTime=\"14.03.2024 09:00:00\" Length=\"1\" Hash=\"H2\"/>\n" +
            "   <ScriptFile Name=\"0001-TABLE-FOIS.sql\" Number=\"1\" Type=\"TABLE\" Database=\"FOIS\" LastWriteTime=\"13.03.2024 09:00:00\" Length=\"1\" Hash=\"H1\"/>\n" +
            "  </ScriptsFiles>\n" +
            " </Database>\n" +
            " <License FolderName=\"License\" FileName=\"license.txt\"/>\n" +
            " <Components FolderName=\"Components\" FileName=\"components.xml\"/>\n" +
            "</updateInfo>\n";

        /// <summary>
        /// Writes xml as updateInfo.xml (UTF-8 without a byte order mark) into folder, or writes
        /// nothing when xml is null so the missing-file case can run. It then loads the folder with
        /// a new Package. The handler is registered before Load so that messages raised while
        /// loading reach errors. The load result comes back through loaded, and the Package is
        /// returned so its sections can be inspected.
        /// </summary>
        Package LoadXml(string folder, string xml, out bool loaded)
        {
            Directory.CreateDirectory(folder);
            if (xml != null) File.WriteAllText(Path.Combine(folder, "updateInfo.xml"), xml, new UTF8Encoding(false));
            Package p = new Package();
            p.PackageInfo_RegisterEvent((n, m, ok, t) => { if (ok == false) errors.Add(m); });
            loaded = p.Load(folder);
            return p;
        }

        [Fact]
        public void PackageLoad_ReadsEverySection()
        {
            string folder = Path.Combine(dir, "pkg");
            Package p = LoadXml(folder, GoodXml, out bool loaded);

            Assert.True(loaded);
            Assert.Empty(errors);
            Assert.Equal("1.4.0", p.SoftwareInfo.VersionNumber);
            Assert.Equal(new DateTime(2024, 3, 12, 10, 20, 30), p.SoftwareInfo.VersionDateTime);
            Assert.True(p.SoftwareInfo.ModuleBuild);
            Assert.True(p.SoftwareInfo.upload);
            Assert.Equal(new[] { "bin" }, p.SoftwareInfo.AddFolders_List);
            // FullName joins the package folder, the section's FolderName and the entry name, and
            // keeps the forward slash in the name as written.
            Assert.Equal(Path.Combine(folder, "Software", "bin/app.exe"), p.SoftwareInfo.AddFiles_List.Single().FullName);
            Assert.Equal(new DateTime(2024, 2, 1, 8, 0, 0), p.SoftwareInfo.AddFiles_List[0].LastWriteTime);

            Assert.Equal("2.1", p.DatabaseInfo.VersionNumber);
            // VersionDate carries no time, so it parses to midnight of that day.
            Assert.Equal(new DateTime(2024, 3, 13), p.DatabaseInfo.VersionDateTime);
            Assert.True(p.DatabaseInfo.update);
            Assert.True(p.DatabaseInfo.ExecuteScriptFiles);
            // Listed 2 then 1: the list comes back sorted by number.
            Assert.Equal(new[] { 1, 2 }, p.DatabaseInfo.ScriptFiles_List.Select(s => s.Number));
            // The hashes follow the sorted order as well, so whole entries are reordered and not
            // only their numbers.
            Assert.Equal(new[] { "H1", "H2" }, p.DatabaseInfo.ScriptFiles_List.Select(s => s.Hash));
            Assert.Equal("FOIS", p.DatabaseInfo.ScriptFiles_List[1].ForDatabaseName);
            // The entry sorted second is the one listed first in the XML, and its non-ASCII name
            // must pass through unchanged.
            Assert.Equal(Path.Combine(folder, "Database", "0002-PROC-FOIS_скрипт.sql"), p.DatabaseInfo.ScriptFiles_List[1].FullName);

            Assert.True(p.LicenseInfo.update);
            Assert.Equal(Path.Combine(folder, "License", "license.txt"), p.LicenseInfo.FullFileName);
            Assert.True(p.ComponentsInfo.upload);
            Assert.Equal(Path.Combine(folder, "Components", "components.xml"), p.ComponentsInfo.FullFileName);
        }

        /// <summary>
        /// Each case makes one replacement in GoodXml, or writes no file when find is null. The
        /// load must then fail, and the last error must name the offending item in angle brackets.
        /// For example, turning Count="2" into Count="two" must give a message containing
        /// &lt;Count&gt;. The Hash case removes the leading space as well, so the attributes on
        /// either side stay separated.
        /// </summary>
        [Theory]
        [InlineData(null, null, "updateInfo.xml")]                                    // no file
        [InlineData("updateInfo", "packageInfo", "<updateInfo>")]                     // wrong root
        [InlineData("VersionNumber=\"1.4.0\" ", "", "<VersionNumber>")]               // Software: mandatory missing
        [InlineData("VersionNumber=\"2.1\"", "VersionNumber=\"\"", "<VersionNumber>")] // Database: mandatory empty
        [InlineData(" Hash=\"H2\"", "", "<Hash>")]                                    // ScriptFile: mandatory missing
        [InlineData("FileName=\"license.txt\"", "", "<FileName>")]                    // License: mandatory missing
        [InlineData("Count=\"2\"", "Count=\"two\"", "<Count>")]                       // not a number
        [InlineData("12.03.2024 10:20:30", "31.02.2024", "<VersionDateTime>")]        // not a date
        [InlineData("FolderName=\"Database\"", "FolderName=\"../Database\"", "<FolderName>")] // outside the package
        [InlineData("Name=\"bin/app.exe\"", "Name=\"../../app.exe\"", "<Name>")]      // outside the folder
        public void PackageLoad_RefusesBadDescription(string find, string replace, string named)
        {
            LoadXml(Path.Combine(dir, "pkg"), find == null ? null : GoodXml.Replace(find, replace), out bool loaded);

            Assert.False(loaded);
            Assert.NotEmpty(errors);
            Assert.Contains(named, errors.Last());
        }

        // ---- packages built here with DotNetZip ----

        const string PackageName = "Update-1.4.0-2.1.bpu";
        /// <summary>
        /// Its non-ASCII name checks that entry names survive the code page 866 name encoding used
        /// by PackageFile.Save and come back correctly on extraction.
        /// </summary>
        const string CyrillicScript = "Database/0002-PROC-FOIS_скрипт.sql";

        /// <summary>
        /// Builds a package holding GoodXml as its description plus one entry per name. Each
        /// entry's content is the UTF-8 text "-- " followed by its own name, so extracted content
        /// can be matched back to its entry.
        /// </summary>
        static string BuildPackage(string file, string password, IEnumerable<string> names)
        {
            return PackageFile.Save(file, password, GoodXml, names.Select(n => new KeyValuePair<string, byte[]>(n, Encoding.UTF8.GetBytes("-- " + n))));
        }

        /// <summary>
        /// Creates an UpdatePackage for file, sends its failures to errors and requires
        /// PrepareTempFolder(tmp) to succeed. The description is not loaded yet: callers do that
        /// with PackageInfo_Load.
        /// </summary>
        UpdatePackage.UpdatePackage Open(string file, string tmp)
        {
            UpdatePackage.UpdatePackage up = new UpdatePackage.UpdatePackage();
            up.UpdatePackage_RegisterEvent((n, m, ok, t) => { if (ok == false) errors.Add(m); });
            up.FileFullName = file;
            Assert.True(up.PrepareTempFolder(tmp));
            return up;
        }

        /// <summary>
        /// The first three arguments are the flags set on the loaded description, and the last two
        /// say whether the Database and Software files should exist afterwards. The second case
        /// shows that uploadScriptFiles pulls the scripts out even when the database update is
        /// skipped. Other/readme.txt belongs to no section of the description, so it must never be
        /// extracted.
        /// </summary>
        [Theory]
        [InlineData(false, false, true, true, false)]  // database update, software skipped
        [InlineData(true, true, false, true, true)]    // database skipped but its scripts uploaded; software too
        [InlineData(true, false, false, false, true)]  // database skipped, software only
        public void Package_OpensAndExtractsOnlyNeededSections(bool dbSkip, bool uploadScripts, bool softSkip, bool dbOut, bool softOut)
        {
            string file = BuildPackage(Path.Combine(dir, PackageName), PackageFile.PasswordFor(PackageName),
                new[] { "Database/0001-TABLE-FOIS.sql", CyrillicScript, "Software/bin/app.exe", "Other/readme.txt" });
            string tmp = Path.Combine(dir, "tmp");
            // Leftovers of an earlier run go, update.log stays.
            Directory.CreateDirectory(Path.Combine(tmp, "old"));
            File.WriteAllText(Path.Combine(tmp, "old.txt"), "x");
            File.WriteAllText(Path.Combine(tmp, "update.log"), "log");

            UpdatePackage.UpdatePackage up = Open(file, tmp);
            Assert.False(Directory.Exists(Path.Combine(tmp, "old")));
            Assert.False(File.Exists(Path.Combine(tmp, "old.txt")));
            // PrepareTempFolder has emptied tmp of files and folders, keeping only update.log.
            Assert.True(File.Exists(Path.Combine(tmp, "update.log")));

            Assert.True(up.PackageInfo_Load(), string.Join("; ", errors));
            Assert.Equal("1.4.0", up.PackageInfo.SoftwareInfo.VersionNumber);
            Assert.False(Directory.Exists(Path.Combine(tmp, "Database")));  // only the description so far

            // The flags are set between loading and Extract, because Extract reads them to decide
            // which sections to unpack.
            up.PackageInfo.DatabaseInfo.skip = dbSkip;
            up.PackageInfo.DatabaseInfo.uploadScriptFiles = uploadScripts;
            up.PackageInfo.SoftwareInfo.skip = softSkip;
            Assert.True(up.Extract(), string.Join("; ", errors));

            Assert.Equal(dbOut, File.Exists(Path.Combine(tmp, CyrillicScript)));
            Assert.Equal(dbOut, File.Exists(Path.Combine(tmp, "Database/0001-TABLE-FOIS.sql")));
            // Comparing the content confirms that the non-ASCII entry name was mapped back to the
            // right entry and not just created.
            if (dbOut) Assert.Equal("-- " + CyrillicScript, File.ReadAllText(Path.Combine(tmp, CyrillicScript)));
            Assert.Equal(softOut, File.Exists(Path.Combine(tmp, "Software/bin/app.exe")));
            Assert.False(Directory.Exists(Path.Combine(tmp, "Other")));
        }

        [Fact]
        public void Package_RenamedFileGivesWrongPassword()
        {
            // Built for 1.4.0-2.1 but named 1.5.0: the password formed from the name no longer opens it.
            string file = BuildPackage(Path.Combine(dir, "Update-1.5.0-2.1.bpu"), PackageFile.PasswordFor(PackageName), new[] { CyrillicScript });
            UpdatePackage.UpdatePackage up = Open(file, Path.Combine(dir, "tmp"));

            Assert.False(up.PackageInfo_Load());
            Assert.NotEmpty(errors);
            // The section objects still exist after a failed load, but they stay unfilled, so
            // VersionNumber remains null.
            Assert.Null(up.PackageInfo.SoftwareInfo.VersionNumber);
        }

        [Fact]
        public void Extract_RefusesEntryOutsideFolder()
        {
            // The second entry climbs two levels above Database, which from tmp (dir/tmp) resolves
            // to dir/evil.txt. Extract must refuse it, name it in the last error and write it
            // nowhere under dir.
            string file = BuildPackage(Path.Combine(dir, PackageName), PackageFile.PasswordFor(PackageName),
                new[] { "Database/0001-TABLE-FOIS.sql", "Database/../../evil.txt" });
            string tmp = Path.Combine(dir, "tmp");
            UpdatePackage.UpdatePackage up = Open(file, tmp);
            Assert.True(up.PackageInfo_Load(), string.Join("; ", errors));

            Assert.False(up.Extract());
            Assert.Contains("evil.txt", errors.Last());
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            // The recursive search also catches a copy written anywhere else below dir, such as
            // inside tmp.
            Assert.Empty(Directory.GetFiles(dir, "evil.txt", SearchOption.AllDirectories));
        }

        // ---- versions and files ----

        [Theory]
        [InlineData("[Product Version -> 1.4.0] - [Build Date -> 12.03.2024] - [Build Time -> 10:20:30]", "1.4.0", "12.03.2024 10:20:30")]
        [InlineData("[Build Date -> 12.03.2024] - [product version -> 2.0]", "2.0", "12.03.2024 00:00:00")] // no time: midnight
        [InlineData("[Product Version -> 1.4.0] - [Build Date -> 31.02.2024]", "1.4.0", null)]               // bad date
        [InlineData("[Build Time -> 10:20:30] - [Other -> x -> y]", "", null)]                                 // no date, bad pair
        [InlineData("no properties here", "", null)]
        [InlineData("", "", null)]
        public void SoftwareVersion_Parses(string text, string number, string dateTime)
        {
            // The text is a " - "-separated list of [Name -> value] pairs with names matched in
            // any case. A date with no time gives midnight. A bad date, a missing date or a pair
            // with two arrows leaves VersionDateTime null, and a missing version gives an empty
            // VersionNumber, not null.
            SoftwareVersion v = new SoftwareVersion(text);

            Assert.Equal(number, v.VersionNumber);
            // Expected values are written day.month.year with 24-hour time, and null means that no
            // date should be parsed.
            Assert.Equal(dateTime == null ? (DateTime?)null : DateTime.ParseExact(dateTime, "dd.MM.yyyy HH:mm:ss", null), v.VersionDateTime);
        }

        [Fact]
        public void ProductVersion_ReadsOnlyASingleMatch()
        {
            // A program with a version resource: DotNetZip's own assembly.
            string lib = typeof(ZipFile).Assembly.Location;
            // A file with a version resource is needed. A copy of the loaded DotNetZip assembly
            // provides one, and its informational version attribute gives the expected value.
            File.Copy(lib, Path.Combine(dir, "DotNetZip.dll"));
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "not a program");
            string expected = typeof(ZipFile).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

            Assert.NotEmpty(expected);
            Assert.Equal(expected, new ProductVersion(dir, "*.dll").ProductVersionProperty);
            // A file without a version resource and a pattern that matches nothing both give an
            // empty string, not null.
            Assert.Equal("", new ProductVersion(dir, "readme.txt").ProductVersionProperty);  // no version resource
            Assert.Equal("", new ProductVersion(dir, "missing.exe").ProductVersionProperty);
            // A second copy makes *.dll match two files, and then no version is reported at all.
            File.Copy(lib, Path.Combine(dir, "Second.dll"));
            Assert.Equal("", new ProductVersion(dir, "*.dll").ProductVersionProperty);        // two matches
        }

        [Fact]
        public void FileHashAndBytes_ReadsFileAndHashesSha512()
        {
            string file = Path.Combine(dir, "data.bin");
            // Builds 3000 bytes from i*7 truncated to a byte, so the data is not uniform and a
            // wrong read or hash would show.
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, data);

            byte[] read = FileHashAndBytes.GetFileBytes(file);
            Assert.Equal(data, read);
            // SHA-512 as uppercase hex with no separators, which is what BitConverter.ToString
            // gives once its dashes are removed.
            string expected = BitConverter.ToString(SHA512.Create().ComputeHash(data)).Replace("-", "");
            Assert.Equal(expected, FileHashAndBytes.GetFileHash(read));

            // Missing and empty paths give null instead of throwing, and hashing null gives an
            // empty string.
            Assert.Null(FileHashAndBytes.GetFileBytes(Path.Combine(dir, "missing.bin")));
            Assert.Null(FileHashAndBytes.GetFileBytes(""));
            Assert.Equal("", FileHashAndBytes.GetFileHash(null));
        }

        /// <summary>
        /// Creates a one-character file at root/relative, making any parent folders first, and
        /// returns its full path.
        /// </summary>
        static string Touch(string root, string relative)
        {
            string f = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "x");
            return f;
        }

        /// <summary>
        /// Turns full paths into root-relative paths with forward slashes, sorted ordinally, so
        /// that comparisons do not depend on the platform or on enumeration order. The +1 skips the
        /// separator after root, so root + "/sub/a.sql" becomes "sub/a.sql".
        /// </summary>
        static string[] Rel(string root, IEnumerable<string> full) =>
            full.Select(f => f.Substring(root.Length + 1).Replace('\\', '/')).OrderBy(s => s, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ScriptFiles_ListsSqlScripts()
        {
            Touch(dir, "0001-TABLE-FOIS.sql");
            Touch(dir, "notes.txt");
            Touch(dir, "sub/0002-PROC-FOIS.sql");
            Touch(dir, "sub/0001-TABLE-FOIS.sql");
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            ScriptFiles s = new ScriptFiles();

            // Only .sql files directly in the folder are listed, so notes.txt and the sub folder
            // are left out.
            Assert.True(s.GET_TopDirOnly(dir));
            Assert.Equal(new[] { "0001-TABLE-FOIS.sql" }, Rel(dir, s.ScriptsFilesNames));
            Assert.True(s.GET_AllSubDir(dir));
            Assert.Equal(new[] { "0001-TABLE-FOIS.sql", "sub/0001-TABLE-FOIS.sql", "sub/0002-PROC-FOIS.sql" }, Rel(dir, s.ScriptsFilesNames));
            // The same name in another folder (any case, spaces ignored) is kept once, the first seen.
            Assert.Equal(new[] { "a/x.sql", "b/y.sql" }, s.GET_uniqueList(new[] { "a/x.sql", "b/y.sql", "c/X .SQL" }));
            // A folder with no scripts makes both calls return false instead of returning an empty
            // list.
            Assert.False(s.GET_TopDirOnly(Path.Combine(dir, "empty")));
            Assert.False(s.GET_AllSubDir(Path.Combine(dir, "empty")));
        }

        [Fact]
        public void SoftwareFiles_ListsFoldersFilesAndVersionTime()
        {
            Touch(dir, "readme.txt");
            Touch(dir, "bin/lib.dll");
            string exe = Touch(dir, "bin/x64/fois.exe");
            DateTime built = new DateTime(2020, 1, 2, 3, 4, 5);
            File.SetLastWriteTime(exe, built);
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            SoftwareFiles s = new SoftwareFiles();

            // Folder lists include empty folders, and file lists never include folders. Listing
            // from the empty folder itself returns false.
            Assert.True(s.GET_Folders_TopDirOnly(dir));
            Assert.Equal(new[] { "bin", "empty" }, Rel(dir, s.Folders));
            Assert.True(s.GET_Folders_AllSubDir(dir));
            Assert.Equal(new[] { "bin", "bin/x64", "empty" }, Rel(dir, s.Folders));
            Assert.True(s.GET_Files_TopDirOnly(dir));
            Assert.Equal(new[] { "readme.txt" }, Rel(dir, s.Files));
            Assert.True(s.GET_Files_AllSubDir(dir));
            Assert.Equal(new[] { "bin/lib.dll", "bin/x64/fois.exe", "readme.txt" }, Rel(dir, s.Files));
            Assert.False(s.GET_Folders_TopDirOnly(Path.Combine(dir, "empty")));
            Assert.False(s.GET_Files_AllSubDir(Path.Combine(dir, "empty")));

            // The program's version time is that of FOIS.EXE (any case) anywhere below; without it, now.
            Assert.Equal(built, s.GET_Software_Version_DateTime(dir));
            // Captured before the call, so the fallback to the current time can be checked as a
            // range.
            DateTime before = DateTime.Now;
            Assert.InRange(s.GET_Software_Version_DateTime(Path.Combine(dir, "missing")), before, DateTime.Now);
        }
    }
}
