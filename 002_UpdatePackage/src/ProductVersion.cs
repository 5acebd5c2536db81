using System;
using System.IO;
using System.Diagnostics;

namespace UpdatePackage
{
    /// <summary>
    /// Reads the product version of one program file; the property stays empty when it cannot be
    /// read.
    /// </summary>
    public class ProductVersion
    {
        private String productVersionProperty = String.Empty;

        public ProductVersion(String ProgramFullFolderName, String ProgramFileFullName)
        {
            set_productVersionProperty(ProgramFullFolderName, ProgramFileFullName);
        }
        public String ProductVersionProperty
        { 
            get
            {
                return productVersionProperty; 
            }              
        }
        private void set_productVersionProperty(String ProgramFullFolderName, String ProgramFileFullName)
        {
            // The file name is used as a search pattern, so wildcards are allowed, but anything
            // other than exactly one match, or a folder that cannot be read, leaves the version empty.
            string[] fileList;
            try { fileList = Directory.GetFiles(ProgramFullFolderName, ProgramFileFullName, SearchOption.TopDirectoryOnly); }
            catch (Exception) { return; }
            if (fileList.Length != 1) return;

            FileVersionInfo info = FileVersionInfo.GetVersionInfo(fileList[0]);
            if (String.IsNullOrEmpty(info.ProductVersion) == false) productVersionProperty = info.ProductVersion;
        }
    }
}
