/*
 * Unit tests of DumpHelper's static conversions used to build dumps. They cover 14-digit dates,
 * offline barcodes carrying a representation and cash desk id, packing digits into bytes, numeric
 * checks, reading row values and text cleaning, plus one test of LabelBenchedList. Each test calls
 * the helpers directly with fixed inputs.
 */
using System;
using System.Data;
using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.Apps4.Core.Common;
using Xunit;

namespace Backend.Tests.Apps4
{
    /// <summary>
    /// Dates, codes barres et encodages du dump.
    /// </summary>
    public class DumpHelperTests
    {
        [Fact]
        public void Date14_AllerRetour_EtDateIllisibleRemplaceeParMaintenant()
        {
            DateTime date = new DateTime(2026, 12, 10, 13, 4, 5);

            Assert.Equal("20261210130405", DumpHelper.GetDate14(date));
            Assert.Equal(date, DumpHelper.GetDateTimeFromDate14("20261210130405"));
            // An unreadable 14-character string does not throw; it yields the current time, hence
            // the one-minute margin on each side.
            Assert.InRange(DumpHelper.GetDateTimeFromDate14("DateCODEBARRE"), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void CodeBarreHorsLigne_RepresentationEtCaisse()
        {
            // The code for (17, 5300, 42) is 26 characters long. After its first two characters
            // comes the 12-digit GetIdRepCaisse value for 5300 and 42, then 17 zero-padded to six
            // digits.
            string codeBarre = DumpHelper.ComputeBarCodeMibevel(17, 5300, 42);
            string idRepCaisse = DumpHelper.GetIdRepIdRepCaisseFromCodeBarre(codeBarre);

            Assert.Equal(26, codeBarre.Length);
            Assert.StartsWith("15000530000042000017", codeBarre);
            Assert.Equal(DumpHelper.GetIdRepCaisse(5300, 42), idRepCaisse);
            Assert.Equal(5300, DumpHelper.GetIdRepFromIdRepCaisse(idRepCaisse));
            Assert.Equal(42, DumpHelper.GetIdCaisseFromIdRepCaisse(idRepCaisse));
            // A 13-character code is too short to hold that id, so the result is null.
            Assert.Null(DumpHelper.GetIdRepIdRepCaisseFromCodeBarre("1500053000004"));

            DataTable couples = new DataTable();
            couples.Columns.Add("CleNorverex", typeof(int));
            couples.Columns.Add("IdCaisse", typeof(long));
            couples.Rows.Add(5300, 42L);
            // The DataTable overload reads the CleNorverex and IdCaisse columns and yields the
            // same 12-digit id for each row.
            Assert.Equal(new[] { "000530000042" }, DumpHelper.GetIdRepCaisse(couples));
        }

        [Fact]
        public void Compress_DeuxChiffresParOctetEtFinDeCode()
        {
            // Two digits are packed per byte as nibbles and the '-' is skipped. The odd fifth
            // digit is padded with 0xC, so "12-345" gives 12 34 5C.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x5C }, DumpHelper.Compress("12-345"));
            // With an even count, the default appends the end byte 0xC0.
            Assert.Equal(new byte[] { 0x12, 0x34, 0xC0 }, DumpHelper.Compress("1234"));
            // code barre du dump : pas d'octet de fin sur un nombre pair de chiffres
            Assert.Equal(new byte[] { 0x12, 0x34 }, DumpHelper.Compress("1234", false));
            // Empty input throws NullReferenceException rather than returning an empty array.
            Assert.Throws<NullReferenceException>(() => DumpHelper.Compress(""));
        }

        [Fact]
        public void IsNumerique_SigneFacultatif()
        {
            Assert.True(DumpHelper.IsNumerique("00000000051001"));
            // A leading minus sign is accepted, but any letter rejects the string.
            Assert.True(DumpHelper.IsNumerique("-12"));
            Assert.False(DumpHelper.IsNumerique("12A"));
        }

        [Fact]
        public void HasValueEtGetString_NombresEtDatesDUneLigne()
        {
            DateTime date = new DateTime(2026, 12, 10, 13, 4, 5);

            Assert.True(DumpHelper.HasValue(42));
            Assert.Equal("42", DumpHelper.GetString(42));
            // Dates go through Convert.ToString, so the expected text follows the current culture.
            Assert.Equal(Convert.ToString(date), DumpHelper.GetString(date));
            Assert.False(DumpHelper.HasValue(DBNull.Value));
            // DBNull counts as no value and reads as an empty string.
            Assert.Equal("", DumpHelper.GetString(DBNull.Value));
        }

        [Fact]
        public void ListeBenched_InsertRemoveAtEtRemove()
        {
            // Holds three Dupont labels with identical text, then Martin is inserted ahead of
            // them.
            LabelBenchedList liste = new LabelBenchedList(false, true);
            ILabel martin = new LabelBase("Martin");
            ILabel[] dupont = { new LabelBase("Dupont"), new LabelBase("Dupont"), new LabelBase("Dupont") };
            foreach (ILabel label in dupont)
            {
                liste.Add(label);
            }

            liste.Insert(0, martin);
            Assert.Equal(4, liste.Count);
            Assert.Same(martin, liste[0]);

            // RemoveAt shifts the rest down, so the first Dupont is back at index 0.
            liste.RemoveAt(0);
            Assert.Equal(3, liste.Count);
            Assert.Same(dupont[0], liste[0]);

            // deux Dupont de 6 caractères ne valent pas un index : le retiré ne compte plus, Martin ne revient pas
            Assert.True(liste.Remove(dupont[2]));
            // After ProcessBench the Dupont entry is not benched and a single entry remains for
            // the label.
            liste.ProcessBench();
            Assert.False(liste.Get("Dupont").Benched);
            Assert.Equal(1, liste.Count);
        }

        [Fact]
        public void Clean_SansAccentsNiEspacesDeFin()
        {
            // In upper-case mode accents are stripped, the double quote becomes an apostrophe, the
            // euro sign becomes an underscore and trailing spaces are trimmed.
            Assert.Equal("FETE D'ETE A NOEL _", DumpHelper.Clean("Fête d\"été à Noël € ", true));
            // With false the letters keep their case, only losing accents and trailing spaces.
            Assert.Equal("ca", DumpHelper.Clean("çà ", false));
            // Null gives an empty string instead of throwing.
            Assert.Equal("", DumpHelper.Clean(null, true));
        }
    }
}
