#region Using directives

using System;
using System.Windows.Forms;

#endregion

namespace Cyvitix.Installer
{
    /// <summary>
    /// Static holder for compile-time constants only; the private constructor below keeps it from
    /// being instantiated.
    /// </summary>
    class Defs
    {
        #region Application Constants

        // Application root directory under My Documents
        internal const string APP_ROOT = "ObteRix";

        // Application name
        internal const string APP_NAME = "CyvitixPro";

        #endregion

        #region Registry Constants

        // Application Add/Remove programs hive
        internal const string REGHIVE_APP_ADD_REM_PROGRAMS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + APP_NAME;

        // Our root registry key
        internal const string REGHIVE_APP_ROOT = @"SOFTWARE\" + APP_ROOT + @"\";

        #endregion

        #region Cryptography Constants

        internal const string PKG_HEADER = "PKGHDR";
        internal const string PKG_TERMINATOR = "PKGTRM";

        #endregion

        #region Registry key / values

        // Registry Hive where we can find .Net version installed on this machine
        internal const string REG_KEY_DOTNET_HIVE = @"Software\Microsoft\NET Framework Setup\NDP";

        // Registry Hive where we need to add values to execute exes on reboot
        internal const string REG_KEY_RUN_ONCE = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        // Registry Hive where we need to add values to execute exes on reboot
        internal const string REG_KEY_RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Keys / Values we use
        internal const string REGKEY_INSTALLATION = "Installation";
        internal const string REGVAL_INSTALL_PATH = "InstallationPath";
        internal const string REGVAL_INSTALL_GUID = "InstallationGuid";
        internal const string REGVAL_INSTALL_VERSION = "InstalledVersion";
        internal const string REGVAL_INSTALL_SOURCE = "InstallSource";
        /// <summary>
        /// These value names come from DSiEncrypt's string store; they must stay const there too,
        /// or these const declarations stop compiling.
        /// </summary>
        internal const string REGVAL_TOT_INVOCATIONS = DSiEncrypt.STRING_STORE_TOT_INVOCATIONS;
        internal const string REGVAL_TOT_ABNORMAL_TERMINATIONS = DSiEncrypt.STRING_STORE_TOT_ABNORMAL_TERMINATIONS;
        internal const string REGVAL_FEAT_BLK = DSiEncrypt.STRING_STORE_FEATURE_BLOCK;
        internal const string REGKEY_UI_CONFIG = "UIConfig";
        internal const string REGKEY_APP_CONFIG = "AppConfig";
        internal const string REGKEY_SERVICE_CONFIG = "SvcConfig";

        // Registry key under Microsoft .Net hive containing versions that are installed
        internal const string REG_VAL_DOT_NET_VERSION = "Version";

        // Registry key for Service Pack installed
        internal const string REG_VAL_DOT_NET_SP_VERSION = "SP";

        // Registry key under Application Add/Remove program hive that contains the version string
        internal const string REG_VAL_APP_VERSION = "DisplayVersion";

        #endregion

        #region Url Constants

        // This URL gets the Dot Net installer file and returns it 
        internal const string URL_GET_DOT_NET_INSTALLER = @"http://www.appvendor.example/appscripts/getdotnet.aspx";

        // Gets the latest release version of the app
        internal const string URL_GET_LATEST_VERSION_ON_SERVER = @"http://www.appvendor.example/appscripts/GetLatestAppVersion.aspx";

        // Gets the release key for the installer
        internal const string URL_GET_REL_KEY = @"http://www.appvendor.example/appscripts/getrelkey.aspx";

        // Gets the latest release of the app
        internal const string URL_GET_LATEST_APPREL = @"http://www.appvendor.example/appscripts/getapprel.aspx";

        // Gets the install source location
        internal const string URL_GET_INST_SRC_LOCATION = @"http://www.appvendor.example/appscripts/getinstallsrclocation.aspx";

        // Gets an app file
        internal const string URL_GET_APP_FILE = @"http://www.appvendor.example/appscripts/GetAppFile.aspx";

        // Registers an Uninstall queue item on the server
        internal const string URL_REG_UNINSTALL = @"http://www.appvendor.example/appscripts/RegisterUninstall.aspx";

        // Gets executable to start the download of a Monetizer user offer
        internal const string URL_GET_COBUNDLE_INSTALLER = @"http://www.installmonetizer.com/download.php?";


        // This URL is used to send install / uninstall stats
        internal const string URL_SEND_INSTALL_STATS = @"http://www.appvendor.example/appscripts/registerinstall.aspx";

        // This URL gets us a Campaign Bundle for us
        internal const string URL_GET_CAMPAIGN_BUNDLE = @"http://www.appvendor.example/appscripts/getbundle.aspx";

        // This gets us a new set of offers
        internal const string URL_GET_CPA_OFFERS = @"http://www.appvendor.example/appscripts/getinstalloffers.aspx";

        #endregion

        #region Directory Constants

        // Sub dirs under InstallPath
        internal const string DIR_NAME_CURRENT_VERSION = @"Current Version\";
        internal const string DIR_ASSETS = @"Assets\";

        // Binary name of the Updater
        internal const string UPDATER_FILENAME = @"CyvitixPro.Updater.exe";

        // Default Bundle that we used to send to our campaign server
        internal const string DEFAULT_BUNDLE_ID = "kX6EdQ==";

        #endregion

        #region App constants

        // Size of the end marker in the embedded package
        internal const int PKG_END_MARKER_SIZE = 0x1000;

        // RSA key size for signing
        internal const int ASYMMETRIC_KEY_SIZE = 1024;
        /// <summary>
        /// 1024-bit key / 8 = 128 bytes, which is the size of every RSA-encrypted block.
        /// </summary>
        internal const int ASYMMETRIC_BLOCK_SIZE = ASYMMETRIC_KEY_SIZE / 8;
        /// <summary>
        /// PKCS#1 v1.5 padding takes 11 bytes, so at most 128 - 11 = 117 plaintext bytes fit in one
        /// block.
        /// </summary>
        internal const int ASYMMETRIC_UNENC_BLOCK_SIZE =
         ASYMMETRIC_BLOCK_SIZE - 11;

        // Registry Hive where IE context menu extension stuff is added
        internal const string REGKEY_IE =
            @"Software\Microsoft\Internet Explorer\MenuExt\Play with Cyvitix";
        // Registry Hive where Firefox stuff is added
        internal const string REGKEY_FIREFOX =
            @"Software\Mozilla\Firefox\Extensions";

        // config file to put after install so we can use .Net 2, 3.x or 4
        internal const string APP_CONFIG_V35 =
              "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
               @"<configuration><startup><supportedRuntime version=""v2.0.50727""/><supportedRuntime version=""v4.0""/></startup>" +
                 "<system.net>" +
                 "<connectionManagement>" +
                     "<add address=\"*\" maxconnection=\"100\"/>" +
                 "</connectionManagement>" +
                 "</system.net>" +
                 "</configuration>";


        #endregion

        /// <summary>
        /// Not constructible; use the constants directly.
        /// </summary>
        private Defs()
        {
        }
    }

    /// <summary>
    /// Immutable description of one file; all four values are fixed by the constructor and may be
    /// null.
    /// </summary>
    class PBFileInfo
    {
        #region Privates

        private string s_Name;
        private string s_Version;
        private string s_CheckSum;
        private string s_Path;

        #endregion

        #region Properties

        public string FileName
        {
            get
            {
                return s_Name;
            }
        }

        public string FileVersion
        {
            get
            {
                return s_Version;
            }
        }

        public string CheckSum
        {
            get
            {
                return s_CheckSum;
            }
        }

        public string FilePath
        {
            get
            {
                return s_Path;
            }
        }

        #endregion

        #region Object World

        internal PBFileInfo(string name, string ver, string chkSum, string path)
        {
            s_Name = name;
            s_Version = ver;
            s_CheckSum = chkSum;
            s_Path = path;
        }

        #endregion
    }
}
