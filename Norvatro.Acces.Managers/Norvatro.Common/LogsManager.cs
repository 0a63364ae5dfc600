using System;
using System.Collections.Generic;
using System.IO;

namespace Norvatro.Common
{
    /// <summary>
    /// Base des journaux : une instance par type, un fichier par émetteur, catégorie et jour sous le dossier du journal
    /// </summary>
    public abstract class LogsManager
    {
        #region Instances

        /// <summary>
        /// Holds one logger per concrete type, created on first request. Every read and write goes
        /// through the lock on this dictionary.
        /// </summary>
        private static Dictionary<Type, LogsManager> _lstLoggers = new Dictionary<Type, LogsManager>();

        /// <summary>
        /// Instance unique du journal de type T
        /// </summary>
        protected static T GetLogger<T>() where T : LogsManager, new()
        {
            lock (_lstLoggers)
            {
                LogsManager logger;
                if (!_lstLoggers.TryGetValue(typeof(T), out logger))
                {
                    logger = new T();
                    _lstLoggers.Add(typeof(T), logger);
                }
                return (T)logger;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Emetteur : début du nom des fichiers
        /// </summary>
        public abstract string Sender { get; }

        /// <summary>
        /// Dossier des fichiers
        /// </summary>
        public abstract string Folder { get; }

        /// <summary>
        /// Traces (LogDebug) écrites
        /// </summary>
        public bool LogActifs
        {
            get { return true; }
        }

        #endregion

        #region Methods

        public void LogDebug(string message)
        {
            Log(message, "Debug");
        }

        public void Log(Exception ex)
        {
            Log(ex, "Exception");
        }

        public void Log(Exception ex, string category)
        {
            Log(ex.ToString(), category);
        }

        /// <summary>
        /// Ajoute une ligne horodatée au fichier Sender_category_aaaammjj.log
        /// </summary>
        public void Log(string message, string category)
        {
            // Serialises the writes of one logger, so two threads never append to the same file at
            // once. The file is reopened on each call.
            lock (this)
            {
                string folder = Folder;
                Directory.CreateDirectory(folder);
                // The date in the file name changes at midnight, so each day gets a new file.
                // DateTime.Now is read twice, so a line written at midnight can carry a stamp from
                // a different day than its file.
                File.AppendAllText(Path.Combine(folder, string.Format("{0}_{1}_{2:yyyyMMdd}.log", Sender, category, DateTime.Now)),
                    string.Format("{0:dd/MM/yyyy HH:mm:ss.fff}|{1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }

        #endregion
    }
}
