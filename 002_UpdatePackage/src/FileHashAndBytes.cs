/*
 * Reads a whole file into memory and turns bytes into an uppercase hexadecimal SHA-512 digest. The
 * output of GetFileBytes feeds GetFileHash, and a null at either step gives null or an empty
 * string rather than an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace UpdatePackage
{
    public static class FileHashAndBytes
    {
        public static byte[] GetFileBytes(string FileFullName)
        {
            if (String.IsNullOrEmpty(FileFullName)) return null;
            if (!File.Exists(FileFullName)) return null;

            try
            {
                using (FileStream fs = new FileStream(FileFullName, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Convert.ToInt32 throws for files longer than Int32.MaxValue bytes, so such
                    // files fall to the catch and return null.
                    return br.ReadBytes(Convert.ToInt32(fs.Length));
                }
            }
            catch
            {
                return null;
            }
        }
        public static string GetFileHash(byte[] FileBytes)
        {
            if (FileBytes == null) return String.Empty;

            SHA512 FileHashSHA512 = new SHA512Managed();
            byte[] hashBytes = FileHashSHA512.ComputeHash(FileBytes);

            return ToHashString(hashBytes);
        }
        private static string ToHashString(byte[] HashBytes)
        {
            if (HashBytes == null) return String.Empty;

            string HashString = String.Empty;
            for (int i = 0; i < HashBytes.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, so 10 gives '0A' and a 64-byte
                // SHA-512 hash gives 128 characters.
                HashString += HashBytes[i].ToString("X2");
            }
            return HashString;
        }
    }
}
