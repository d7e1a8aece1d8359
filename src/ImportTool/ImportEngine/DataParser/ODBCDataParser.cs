/*
 * Reads and writes ODBC-backed files (mdb, xlsx, sqlite) as a DataSet, driven by a pfs
 * configuration. The constructor picks a default template config from the data file's extension.
 * ParseData and SaveData both prefer a .pfs file with the same base name beside the data file,
 * load that configuration and pass it to ODBCDataRepository. SaveData first recreates the data
 * file from the configuration's template file and then writes into it.
 */
using System;
using System.Data;
using System.IO;
using LANNOLOR.DHIfl;
using LANNOLOR.Services.Provider.ODBC;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class ODBCDataParser : IEngineDataParser
    {
        private readonly string _filePath;
        private string _cfgPath;

        public ODBCDataParser(string odbcFilePath)
        {
            _filePath = odbcFilePath;
            var cfgName = _GetDefaultPfsConfigFile(odbcFilePath) ;
            // For example, "net.xlsx" resolves to ConfigXlsx.pfs under the installation's MIKE
            // Zero\Templates\MIKE URBAN folder.
            _cfgPath = Path.Combine(LANNOLORConfigFiles.GetInstallationRoot(), "MIKE Zero", "Templates", "MIKE URBAN", cfgName);
        }
        /// <summary>
        /// Matches the extension without its dot and is case-sensitive, so "net.MDB" matches
        /// nothing; an unmatched extension gives an empty name, _cfgPath becomes the templates
        /// folder itself, and the File.Exists check in ParseData then fails.
        /// </summary>
        private string _GetDefaultPfsConfigFile(string filePath)
        {
            var result = string.Empty;
            var extension = Path.GetExtension(filePath);
            if (extension != null)
            {
                var ext = extension.TrimStart('.');
                switch (ext)
                {
                    case "mdb":
                        return "ConfigMdb.pfs";
                    case "xlsx":
                        return "ConfigXlsx.pfs";
                    case "sqlite":
                        return "ConfigSQLite.pfs";
                }
            }
            return result;
        }

        #region Implementation of IEngineDataParser

        public DataSet ParseData()
        {
            if (!File.Exists(_filePath))
            {
                throw new Exception(string.Format(Resources.DataParser_SourceFile_Empty));
            }
            // The default config must exist even when a sidecar .pfs overrides it below.
            if (!File.Exists(_cfgPath))
            {
                throw new Exception(string.Format(Resources.DataParser_ConfigFile_Cannot_Found,_cfgPath));
            }
            // For "C:\data\net.mdb", a sidecar "C:\data\net.pfs" replaces _cfgPath, and the change
            // stays for later calls on this instance.
            var cfg = Path.ChangeExtension(_filePath, "pfs");
            if (File.Exists(cfg))
            {
                _cfgPath = cfg;
            }
            var configRepository = new ConfigurationRepository(_cfgPath);
            if (!configRepository.ReadConfigFile())
            {
                throw new Exception("Reading pfs config file error.");
            }
            var odbcRepository = new ODBCDataRepository(_filePath);
            if (!odbcRepository.ReadODBCFile(configRepository))
            {
                throw new Exception("Reading odbc data error.");
            }
            return odbcRepository.ODBCDataset;


        }
        private FileAttributes _RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {

            // Clears only the given flags: removing ReadOnly from ReadOnly|Archive leaves Archive.
            return attributes & ~attributesToRemove;
        }

        public void SaveData(DataSet ds)
        {
            if (!FunctionHelper.IsPathValid(_filePath)) return;
            var cfg = Path.ChangeExtension(_filePath, "pfs");
            if (File.Exists(cfg))
            {
                _cfgPath = cfg;
            }
            var configRepository = new ConfigurationRepository(_cfgPath);
            if ( !configRepository.ReadConfigFile())
            {
                throw new Exception("Reading pfs config file error.");
            }

            var odbcRepository = new ODBCDataRepository(_filePath) { ODBCDataset = ds };

            // The existing file is deleted and replaced by a copy of the template, so all of its
            // previous content is gone before the write.
            if (File.Exists(_filePath))
                File.Delete(_filePath);
            File.Copy(configRepository.TemplateFile, _filePath, true);
            // The copied template may carry the read-only flag, which would stop WriteODBCFile
            // from writing.
            File.SetAttributes(_filePath, _RemoveAttribute(File.GetAttributes(_filePath), FileAttributes.ReadOnly));
            odbcRepository.WriteODBCFile(configRepository, _filePath);
            File.SetLastWriteTime(_filePath, DateTime.UtcNow);
        }
        #endregion
    }
}
