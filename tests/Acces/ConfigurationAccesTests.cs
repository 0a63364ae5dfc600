/*
 * Tests three parts of the access service's configuration: error and message translations that can
 * be replaced at run time, a settings file that is saved, reread and restored from its backup, and
 * the service process stopping when its standard input ends. The first two tests change static
 * members and undo them in finally blocks, because those values are shared by everything running
 * in the test process. The third starts the whole service through the ServiceAcces helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Norvatro.Acces.Managers;
using Norvatro.Acces.Managers.Configuration;
using Xunit;

namespace Backend.Tests.Acces
{
    /// <summary>
    /// Traductions des messages et erreurs des tourniquets, fichiers de réglages, arrêt du service.
    /// </summary>
    public class ConfigurationAccesTests
    {
        [Fact]
        public void Traductions_RemplaceesEnCoursDeService()
        {
            // The default text is checked first, so the assertions after the replacement prove
            // that the override took effect.
            Assert.Equal("Espace complet", AccesConfigurationManager.GetTraductionCodeErreur(AccesCodesErreur.NoMoreEntriesAllowed));
            try
            {
                AccesConfigurationManager.TraductionsErreurs = new Dictionary<AccesCodesErreur, string> { { AccesCodesErreur.NoMoreEntriesAllowed, "Complet" } };
                AccesConfigurationManager.TraductionsMessages = new Dictionary<AccesCodesMessage, string> { { AccesCodesMessage.Bienvenue, "Entrez" } };

                Assert.Equal("Complet", AccesConfigurationManager.GetTraductionCodeErreur(AccesCodesErreur.NoMoreEntriesAllowed));
                // Perime is absent from the replacement dictionary yet still translates, so codes
                // missing from a replacement keep their built-in text.
                Assert.Equal("Billet périmé", AccesConfigurationManager.GetTraductionCodeErreur(AccesCodesErreur.Perime));
                Assert.Equal("Entrez", AccesConfigurationManager.GetTraductionCodeMessage(AccesCodesMessage.Bienvenue));
            }
            finally
            {
                // Reset in finally so that a failed assertion does not leave the replaced
                // translations in place for other tests.
                AccesConfigurationManager.TraductionsErreurs = null;
                AccesConfigurationManager.TraductionsMessages = null;
            }
        }

        [Fact]
        public void FichierDeReglages_EnregistreRelouEtRestaureDeSaSauvegarde()
        {
            // A unique folder per run keeps this run's settings and backup files apart from those
            // of any other run.
            string dossier = Path.Combine(Path.GetTempPath(), "acces-reglages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            LocalSettings.CustomConfigFileFolder = dossier;
            try
            {
                ConfigFile reglages = LocalSettings.CustomConfigFile;
                reglages.ConfigSections["Intervalle"] = 500;
                reglages.Save();
                // The backup is taken while the file holds 500, and the next Save writes 1000 to
                // the main file only.
                reglages.SaveBackup();
                reglages.ConfigSections["Intervalle"] = 1000;
                reglages.Save();
                // 0 is set in memory and never saved, so the refresh can pass only by rereading
                // 1000 from disk into this same reglages instance.
                reglages.ConfigSections["Intervalle"] = 0;

                LocalSettings.RefreshCustomConfigFile();
                Assert.Equal(1000, reglages.ConfigSections["Intervalle"]);
                Assert.True(reglages.IsBackupFileAvailable());
                reglages.LoadFromBackup();
                Assert.Equal(500, reglages.ConfigSections["Intervalle"]);
            }
            finally
            {
                LocalSettings.CustomConfigFileFolder = null;
                Directory.Delete(dossier, true);
            }
        }

        [Fact]
        public void Service_SArretePourALaFinDeSonEntree()
        {
            using (ServiceAcces service = new ServiceAcces())
            {
                // One accepted ticket read shows the service is connected and answering before the
                // stop is requested.
                Assert.Equal("1", service.Billet(1, "L", "50000000000001")["nTSOperation"]);

                // The captured output is used as the failure message, so a stop that times out
                // shows what the service printed.
                Assert.True(service.Arreter(), service.Sortie);
                Assert.Equal(0, service.Service.ExitCode);
                Assert.Contains("Service Acces arrêté.", service.Sortie);
            }
        }
    }
}
