/*
 * Defines a chain of logger types in which each subclass names its own Sender and appends one
 * directory to its parent's Folder, so every manager's logs nest under a shared Acces log folder.
 * Each type exposes its own Current instance through GetLogger.
 */
using System.IO;
using Norvatro.Acces.Managers.Configuration;

namespace Norvatro.Acces.Managers
{
    public class LoggerAcces : Norvatro.Common.LogsManager
    {
        /// <summary>
        /// The new modifier hides the base Current so that each type returns a logger of its own
        /// type.
        /// </summary>
        public static new LoggerAcces Current { get { return GetLogger<LoggerAcces>(); } }

        public override string Sender { get { return "Acces"; } }
        /// <summary>
        /// CommonConfigFileFolder creates its folder on first use and falls back to the temporary
        /// folder when the common one isn't writable, so log paths follow that fallback.
        /// </summary>
        public override string Folder { get { return Path.Combine(LocalSettings.CommonConfigFileFolder, "Logs", "Acces"); } }
    }

    public class LoggerAccesManagers : LoggerAcces
    {
        public static new LoggerAccesManagers Current { get { return GetLogger<LoggerAccesManagers>(); } }

        public override string Sender { get { return "AccesManagers"; } }
        /// <summary>
        /// Builds on base.Folder, giving &lt;common folder&gt;/Logs/Acces/Managers.
        /// </summary>
        public override string Folder { get { return Path.Combine(base.Folder, "Managers"); } }
    }

    public class LoggerAccesManagerDilax : LoggerAccesManagers
    {
        public static new LoggerAccesManagerDilax Current { get { return GetLogger<LoggerAccesManagerDilax>(); } }

        public override string Sender { get { return "AccesManagerDilax"; } }
        /// <summary>
        /// Resolves to &lt;common folder&gt;/Logs/Acces/Managers/Dilax.
        /// </summary>
        public override string Folder { get { return Path.Combine(base.Folder, "Dilax"); } }
    }

    public class LoggerAccesManagerAX500 : LoggerAccesManagers
    {
        public static new LoggerAccesManagerAX500 Current { get { return GetLogger<LoggerAccesManagerAX500>(); } }

        public override string Sender { get { return "AccesManagerAX500"; } }
        public override string Folder { get { return Path.Combine(base.Folder, "AX500"); } }
    }

    public class LoggerAccesManagerQuantaflowIR : LoggerAccesManagers
    {
        public static new LoggerAccesManagerQuantaflowIR Current { get { return GetLogger<LoggerAccesManagerQuantaflowIR>(); } }

        public override string Sender { get { return "AccesManagerQuantaflowIR"; } }
        public override string Folder { get { return Path.Combine(base.Folder, "QuantaflowIR"); } }
    }

}
