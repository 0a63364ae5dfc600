using System;
using System.Security;
using System.IO;
using System.Runtime.Serialization;
using System.Configuration;
using System.IO.IsolatedStorage;
using Norvatro.Common;

namespace Norvatro.Acces.Managers.Configuration
{
    /// <summary>
    /// Centralized location to retrieve isolated storage locations for
    /// retrieving and storing application settings.
    /// </summary>
    public abstract class LocalSettings
    {
        #region Private Variables

        /// <summary>
        /// Used only when Storage is first read. Changing Scope afterwards does not change the
        /// cached store.
        /// </summary>
        private static IsolatedStorageScope scope = IsolatedStorageScope.User | IsolatedStorageScope.Assembly;
        private static IsolatedStorageFile storage = null;
        
        private static ISurrogateSelector surrogateSelector;
        private static SerializationBinder binder;
        /// <summary>
        /// Read only when ConfigFileFolder or CommonConfigFileFolder is first computed. Set it
        /// before either is used.
        /// </summary>
        private static string applicationFolderName = "Norvatro Solution";
        private static string configFilePath = null;
        private static string commonConfigFilePath = null;
        private static ConfigFile configFile = null;
        private static ConfigFile commonConfigFile = null;
        private static string customConfigFilePath = null;
        private static string customConfigFileName = null;
        private static ConfigFile customConfigFile = null;

        #endregion

        #region Public Methods

        /// <summary>
        /// This method recreates the setting files.
        /// </summary>
        public static void RefreshConfigFile()
        {
            // Does nothing if ConfigFile was never read. It never creates the file object.
            if (configFile != null)
            {
                configFile.Load();
            }
        }

        /// <summary>
        /// This method recreates the setting files.
        /// </summary>
        public static void RefreshCommonConfigFile()
        {
            // Does nothing if CommonConfigFile was never read.
            if (commonConfigFile != null)
            {
                commonConfigFile.Load();
            }
        }

        /// <summary>
        /// This method recreates the setting files.
        /// </summary>
        public static void RefreshCustomConfigFile()
        {
            // Does nothing if CustomConfigFile was never read.
            if (customConfigFile != null)
            {
                customConfigFile.Load();
            }
        }

        #endregion


        #region Public Properties

        /// <summary>
        /// Gets or sets the scope of user isolated storage.
        /// </summary>
        /// <value>User, Assembly, Domain</value>
        public static IsolatedStorageScope Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        /// <summary>
        /// Gets the isolated storage object for the application.
        /// </summary>
        public static IsolatedStorageFile Storage
        {
            get
            {
                if (storage == null)
                {
                    storage = IsolatedStorageFile.GetStore(scope, null, null);
                }
                return storage;
            }
        }

        /// <summary>
        /// Gets or sets the application executable name.
        /// </summary>
        public static string ApplicationFolderName
        {
            get { return applicationFolderName; }
            set { applicationFolderName = value; }
        }


        /// <summary>
        /// Gets the folder path for user configuration files.
        /// </summary>
        public static string ConfigFileFolder
        {
            get
            {
                // The path is cached after the first read, and the folder under the user's
                // application data is created if absent.
                if (configFilePath == null)
                {
                    configFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    configFilePath = Path.Combine(configFilePath, ApplicationFolderName);

                    if (!Directory.Exists(configFilePath))
                        Directory.CreateDirectory(configFilePath);
                }
                return configFilePath;
            }
        }

        /// <summary>
        /// Gets the folder path for common configuration files.
        /// </summary>
        public static string CommonConfigFileFolder
        {
            get
            {
                if (commonConfigFilePath == null)
                {
                    // The path is assigned before the write probe. If the probe throws anything
                    // other than UnauthorizedAccessException, the exception propagates. The path
                    // stays set, so later reads return it without probing again.
                    commonConfigFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                    commonConfigFilePath = Path.Combine(commonConfigFilePath, ApplicationFolderName);

                    try
                    {
                        if (!Directory.Exists(commonConfigFilePath))
                            Directory.CreateDirectory(commonConfigFilePath);
                        // Creating and immediately deleting a file proves the folder is writable.
                        // Only a refused write moves the settings to the temp folder.
                        using (File.Create(Path.Combine(commonConfigFilePath, ".write"), 1, FileOptions.DeleteOnClose)) { }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Mono: the common folder (/usr/share) is only writable by root; otherwise the temporary folder
                        commonConfigFilePath = Path.Combine(Path.GetTempPath(), ApplicationFolderName);
                        Directory.CreateDirectory(commonConfigFilePath);
                    }
                }
                return commonConfigFilePath;
            }
        }

        /// <summary>
        /// Gets the configuration file for the user settings.
        /// </summary>
        public static ConfigFile ConfigFile
        {
            get
            {
                // Binder and SurrogateSelector are passed in when the file object is created. They
                // must be set before the first read of any of the three config files; later
                // changes do not reach existing ones.
                if (configFile == null)
                {
                    string configFilePath = Path.Combine(ConfigFileFolder, "configUser.xml");

                    configFile = new ConfigFile(configFilePath, Binder, SurrogateSelector);

                    // Errors from each file object are relayed through the static FileException
                    // event.
                    configFile.FileException += new UnhandledExceptionEventHandler(OnConfigFileError);
                }
                return configFile;
            }
        }


        /// <summary>
        /// Gets the surrogateSelector used to serialize/deserialize configuration file.
        /// </summary>
        public static ISurrogateSelector SurrogateSelector
        {
            get { return surrogateSelector; }
            set { surrogateSelector = value; }
        }

        /// <summary>
        /// Gets the binder used to serialize/deserialize configuration file.
        /// </summary>
        public static SerializationBinder Binder
        {
            get { return binder; }
            set { binder = value; }
        }

        /// <summary>
        /// Gets the configuration file for the common settings.
        /// </summary>
        public static ConfigFile CommonConfigFile
        {
            get
            {
                if (commonConfigFile == null)
                {
                    string configFilePath = Path.Combine(CommonConfigFileFolder, "configCommon.xml");

                    commonConfigFile = new ConfigFile(configFilePath, Binder, SurrogateSelector);

                    commonConfigFile.FileException += new UnhandledExceptionEventHandler(OnConfigFileError);
                }
                return commonConfigFile;
            }
        }


        /// <summary>
        /// Gets or sets the folder path for custom configuration files.
        /// </summary>
        public static string CustomConfigFileFolder
        {
            get
            {
                if (customConfigFilePath == null)
                {
                    // Defaults to the application's base directory.
                    customConfigFilePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                }
                return customConfigFilePath;
            }
            set
            {
                // Re-points the already created file object instead of replacing it, so its
                // FileException subscription is kept. The combined path uses the current folder
                // and name.
                customConfigFilePath = value;
                if (customConfigFile != null)
                    customConfigFile.Path = Path.Combine(CustomConfigFileFolder, CustomConfigFileName);
            }
        }

        /// <summary>
        /// Gets or sets the name of the custom configuration file.
        /// </summary>
        public static string CustomConfigFileName
        {
            get
            {
                if (customConfigFileName == null)
                {
                    customConfigFileName = "Service.Acces.Config.xml";
                }
                return customConfigFileName;
            }
            set
            {
                customConfigFileName = value;
                // Same re-pointing as CustomConfigFileFolder. A null value restores the default
                // name on the next read.
                if (customConfigFile != null)
                    customConfigFile.Path = Path.Combine(CustomConfigFileFolder, CustomConfigFileName);
            }
        }

        /// <summary>
        /// Gets the configuration file for the custom settings.
        /// </summary>
        public static ConfigFile CustomConfigFile
        {
            get
            {
                if (customConfigFile == null)
                {
                    // Defaults to "Service.Acces.Config.xml" in the application base directory.
                    string configFilePath = Path.Combine(CustomConfigFileFolder, CustomConfigFileName);

                    customConfigFile = new ConfigFile(configFilePath, Binder, SurrogateSelector);

                    customConfigFile.FileException += new UnhandledExceptionEventHandler(OnConfigFileError);
                }
                return customConfigFile;
            }
        }

        #endregion


        #region Events

        /// <summary>
        /// Fired when any calls have exception.
        /// </summary>
        public static event System.UnhandledExceptionEventHandler FileException;
   
        /// <summary>
        /// The null check avoids invoking the event when there are no subscribers. The original
        /// sender is passed through unchanged.
        /// </summary>
        protected static void OnConfigFileError(object sender, UnhandledExceptionEventArgs e)
        {
            if (FileException != null)
                FileException(sender, e);
        }
        #endregion

    }
}
