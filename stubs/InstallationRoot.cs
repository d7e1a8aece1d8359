// Stand-in for the host's configuration-file helper, which is not here: the installation root is
// a setting (AMELIA_INSTALLATION_ROOT), else the InstallationRoot folder beside this assembly.
using System;
using System.IO;

namespace LANNOLOR.DHIfl
{
    public static class LANNOLORConfigFiles
    {
        public const string InstallationRootVariable = "AMELIA_INSTALLATION_ROOT";

        public static string GetInstallationRoot()
        {
            var root = Environment.GetEnvironmentVariable(InstallationRootVariable);
            if (!string.IsNullOrEmpty(root))
                return root;
            return Path.Combine(Path.GetDirectoryName(typeof(LANNOLORConfigFiles).Assembly.Location), "InstallationRoot");
        }
    }
}
