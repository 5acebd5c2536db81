using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Ionic.Zip;

namespace Tests
{
    /// <summary>Update packages (.bpu) built for the tests with DotNetZip, as the package maker writes them.</summary>
    static class PackageFile
    {
        /// <summary>The password as UpdatePackage forms it: its prefix + the 2nd and 3rd '-' fields of the name without dots.</summary>
        public static string PasswordFor(string fileName)
        {
            FieldInfo f = typeof(UpdatePackage.UpdatePackage).GetField("passwordPrefix", BindingFlags.NonPublic | BindingFlags.Static);
            string[] parts = fileName.Split('-');
            return (string)f.GetRawConstantValue() + parts[1].Replace(".", "") + parts[2].Replace(".", "");
        }

        /// <summary>Writes an AES-256 package with names in code page 866: the description and the entries.</summary>
        public static string Save(string file, string password, string updateInfoXml, IEnumerable<KeyValuePair<string, byte[]>> entries)
        {
            using (ZipFile zip = new ZipFile())
            {
                zip.AlternateEncoding = Encoding.GetEncoding(866);
                zip.AlternateEncodingUsage = ZipOption.Always;
                zip.Password = password;
                zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                zip.AddEntry("updateInfo.xml", Encoding.UTF8.GetBytes(updateInfoXml));
                foreach (KeyValuePair<string, byte[]> e in entries)
                    zip.AddEntry(e.Key, e.Value);
                zip.Save(file);
            }
            return file;
        }
    }
}
