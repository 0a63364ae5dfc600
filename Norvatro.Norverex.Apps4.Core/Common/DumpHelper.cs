/*
 * Static helpers that pack dates, integers and digit strings into compact byte forms, compute
 * MD5-based check digits for barcodes, build and split the 12-digit identifier pairs carried
 * inside those barcodes, and convert database values with defaults for null and DBNull. Building a
 * barcode runs ComputeBarCodeMibevel, then ComputeNorverexValidationKey, GetBytesMD5 and
 * GetMD5HashBytes. Reading one runs GetIdRepIdRepCaisseFromCodeBarre, then GetIdRepFromIdRepCaisse
 * and GetIdCaisseFromIdRepCaisse on its result. Compress packs two digits per byte, and the
 * benched lists also call it to size label values. The only shared state is the static regexes,
 * the ASCII encoder and the dump logger, all set once when the type loads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using Norvatro.Norverex.Apps4.Core.Common;
using System.Collections;
using log4net;



namespace Norvatro.Norverex.Apps4.Core.Common
{
    public static class DumpHelper
    {
        /// <summary>
        /// Resolves the logger named "LoggerDumpFile", the same name Logger.DumpFileLogger returns;
        /// Compress writes to it before throwing on empty input.
        /// </summary>
        private static ILog _Logger = log4net.LogManager.GetLogger("LoggerDumpFile");
        private static Regex _isNumber = new Regex(@"^\d+$");
        /// <summary>
        /// Accepts one optional leading + or - followed by one or more digits and nothing else, so
        /// "-12" and "+7" match but "", "1.5" and "12 " do not.
        /// </summary>
        private static Regex _isNumberAllowNegative = new Regex(@"^[-+]?\d+$");

        /// <summary>
        /// Matches every single non-digit character; replacing its matches with an empty string
        /// keeps only the digits, so "06 12-34" becomes "061234".
        /// </summary>
        private static Regex _numberOnly = new Regex(@"\D");

        #region Dates
        /// <summary>
        /// Formats as fourteen digits: year, month, day, 24-hour hour, minute, second.
        /// GetDateTimeFromDate14 reads the same layout back.
        /// </summary>
        public static string GetDate14(DateTime pDateTime)
        {
            string rString = string.Empty;
            rString = string.Format("{0:yyyyMMddHHmmss}", pDateTime);
            return rString;
        }

        public static byte[] GetDate6(DateTime pDateTime)
        {
            //Dat001
            byte[] Date6 = new byte[6];
            return Date6;
        }
        public static byte[] GetDate5(DateTime pDateTime)
        {
            //Dat002
            byte[] Date5 = new byte[48];
            return Date5;
        }

        /// <summary>
        /// Packs a date into four bytes. Byte 0 holds GetDateA in the high nibble and the month
        /// (1–12) in the low nibble. Bytes 1–3 hold the low three bytes of a seconds count built
        /// from day, hour, minute and second, lowest byte first on a little-endian machine.
        /// </summary>
        public static byte[] GetDate4(DateTime pDateTime)
        {
            //Dat004
            byte[] Date4 = new byte[4];
            // GetDateA is below 16, so shifting by 4 gives at most 240 and Convert.ToByte cannot
            // overflow; for example 7 << 4 = 0x70, and OR with month 5 gives 0x75.
            int Year = DumpHelper.GetDateA(pDateTime) << 4;
            byte ByteYearMonth = System.Convert.ToByte(Year);
            byte ByteMonth = System.Convert.ToByte(pDateTime.Month);
            ByteYearMonth = System.Convert.ToByte(ByteYearMonth | ByteMonth);

            // Day is used as given (1–31), so the count reaches at most 31*86400 + 86399 =
            // 2,764,799, which fits in the three bytes kept below (limit 16,777,215); day 2 at
            // 00:00:10 gives 172,810.
            int second = ((((((pDateTime.Day) * 24 * 60) + (pDateTime.Hour) * 60) + (pDateTime.Minute)) * 60) + (pDateTime.Second));

            byte[] BytesTime20 = BitConverter.GetBytes(second);
            Date4[0] = ByteYearMonth;
            Date4[1] = BytesTime20[0];
            Date4[2] = BytesTime20[1];
            Date4[3] = BytesTime20[2];
            return Date4;
        }

        /// <summary>
        /// Uses the same first byte as GetDate4, then a minute count built from day, hour and
        /// minute in two bytes.
        /// </summary>
        public static byte[] GetDate3(DateTime pDateTime)
        {
            //Dat005
            byte[] Date3 = new byte[3];
            int Year = DumpHelper.GetDateA(pDateTime) << 4;
            byte ByteYearMonth = System.Convert.ToByte(Year);
            byte ByteMonth = System.Convert.ToByte(pDateTime.Month);
            ByteYearMonth = System.Convert.ToByte(ByteYearMonth | ByteMonth);

            int minut = ((((pDateTime.Day) * 24 * 60) + (pDateTime.Hour) * 60) + (pDateTime.Minute));
            // The largest count, 31*1440 + 1439 = 46,079, exceeds short.MaxValue, so the cast
            // wraps to a negative short; the two bytes still hold the low 16 bits, which read as
            // unsigned give back 46,079.
            short ShortTime = (short)minut;

            byte[] Bytes = BitConverter.GetBytes(ShortTime);
            Date3[0] = ByteYearMonth;
            Date3[1] = Bytes[0];
            Date3[2] = Bytes[1];
            return Date3;
        }

        /// <summary>
        /// Expects at least fourteen digit characters in the GetDate14 layout; a shorter string,
        /// non-digits or an impossible value such as month 13 all land in the catch.
        /// </summary>
        public static DateTime GetDateTimeFromDate14(string pDate14)
        {
            try
            {
                int year = Convert.ToInt32(pDate14.Substring(0, 4));
                int month = Convert.ToInt32(pDate14.Substring(4, 2));
                int day = Convert.ToInt32(pDate14.Substring(6, 2));
                int hour = Convert.ToInt32(pDate14.Substring(8, 2));
                int min = Convert.ToInt32(pDate14.Substring(10, 2));
                int second = Convert.ToInt32(pDate14.Substring(12, 2));
                return new DateTime(year, month, day, hour, min, second);
            }
            catch (Exception ex)
            {
                // Errors are logged and replaced by the current local time, so a caller cannot
                // tell a parse failure from a real value by the result alone.
                Logger.ExceptionLogger.Error(ex);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Keeps the two-digit year modulo 16 so it fits in four bits; a "yy" value of 23 gives 7,
        /// and 39 also gives 7, so years 16 apart share a value.
        /// </summary>
        public static int GetDateA(DateTime pDateTime)
        {
            int iTime = Convert.ToInt32(pDateTime.ToString("yy"));
            return (iTime % 16);
        }
        #endregion

        #region Bytes Convert
        /// <summary>
        /// Returns the low-order byte of the short on a little-endian machine, so 0x0102 gives 0x02
        /// and the high byte is dropped.
        /// </summary>
        public static byte GetByte1(short pShort)
        {
            byte tByte;
            byte[] tBytes = BitConverter.GetBytes(pShort);
            tByte = tBytes[0];
            return tByte;
        }

        public static byte[] GetByte2(short pShort)
        {
            return BitConverter.GetBytes(pShort);
        }

        /// <summary>
        /// Keeps the first three bytes of the little-endian int, so values 0 to 16,777,215 survive
        /// and higher bits are dropped; 0x01020304 gives 04 03 02.
        /// </summary>
        public static byte[] GetByte3(int pInt)
        {
            byte[] tByte3 = new byte[3];
            byte[] tX = BitConverter.GetBytes(pInt);
            tByte3[0] = tX[0];
            tByte3[1] = tX[1];
            tByte3[2] = tX[2];
            return tByte3;
        }

        public static byte[] GetByte4(int pInt)
        {
            return BitConverter.GetBytes(pInt);
        }

        /// <summary>
        /// Copies up to the first six input bytes into a zero-filled six-byte array; shorter input
        /// leaves trailing zeros, and longer input is cut at six.
        /// </summary>
        public static byte[] GetByte6(byte[] tByte)
        {
            byte[] tByte6 = new byte[6];
            tByte6[0] = 0;
            tByte6[1] = 0;
            tByte6[2] = 0;
            tByte6[3] = 0;
            tByte6[4] = 0;
            tByte6[5] = 0;
            int x = 0;
            foreach (byte tb in tByte)
            {
                if (x < 6)
                {
                    tByte6[x] = tb;
                }
                x++;
            }
            return tByte6;
        }

        /// <summary>
        /// ASCII encoding gives one byte per character and turns each character outside 0–127 into
        /// '?'.
        /// </summary>
        public static byte[] Tobytes(string pStringDebyte)
        {
            return System.Text.Encoding.ASCII.GetBytes(pStringDebyte);
        }

        /// <summary>
        /// Builds a byte from the low four bits of each argument, with msb in the high nibble.
        /// Digit characters work directly because '0'..'9' are 0x30..0x39, so ByteLE('3','7') =
        /// 0x37.
        /// </summary>
        private static byte ByteLE(int msb, int lsb)
        {
            return (byte)(((0x0F & msb) << 4) + (0x0F & lsb));
        }

        private static byte[] GetMD5HashBytes(byte[] pBytes)
        {
            System.Security.Cryptography.MD5 md5Hash = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] data = md5Hash.ComputeHash(pBytes, 0, pBytes.Length);
            return data;
        }

        public static string GetMD5(byte[] pBytes)
        {
            try
            {
                byte[] Hash = GetMD5HashBytes(pBytes);

                string StringHash = "";

                // Each of the sixteen hash bytes becomes two lowercase hex digits, padded with a
                // leading zero below 16, so the result is 32 characters; 0x0A becomes "0a".
                foreach (byte b in Hash) if (b < 16) StringHash += "0" + (b).ToString("x");
                else StringHash += (b).ToString("x");

                return StringHash;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gives the same hex form as the byte overload, but turns the text into bytes with
        /// Encoding.Default rather than ASCII, so characters above 127 follow the platform's
        /// default encoding.
        /// </summary>
        public static string GetMD5(string pString)
        {
            byte[] Src = System.Text.Encoding.Default.GetBytes(pString);

            try
            {
                System.Security.Cryptography.MD5CryptoServiceProvider csp = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] Hash = csp.ComputeHash(Src);

                string StringHash = "";

                foreach (byte b in Hash) if (b < 16) StringHash += "0" + (b).ToString("x");
                else StringHash += (b).ToString("x");

                return StringHash;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Strips non-digits, then packs two digits per byte with the first digit in the high
        /// nibble. With an odd count, the last digit gets 0xC as its low nibble. With an even count
        /// and addEndByteOnEven, a 0xC0 byte is appended.
        /// </summary>
        public static byte[] Compress(string pCode, bool addEndByteOnEven)
        {
            // Null or empty input is logged and raised as NullReferenceException. Input that has
            // characters but no digits passes this check and reaches the packing with zero digits.
            if (string.IsNullOrEmpty(pCode))
            {
                _Logger.Info("Compress :pCode is null or empty");
                throw new NullReferenceException("Compress :pCode is null or empty"); ;
            }

            pCode = _numberOnly.Replace(pCode, "");
            int countDigits = pCode.Length;

            //eg. countDigits = 11, so nbrInitialPairs = 5
            int nbrInitialPairs = countDigits >> 1;
            //eg. if countDigits = 11 then countByte = 6 or if countDigits = 12 then countByte = 7
            byte[] compact;

            bool even = countDigits == (nbrInitialPairs << 1);
            // "1234" is even, so it gives 2 bytes without the end byte and 3 with it; "12345" is
            // odd and always gives 3 bytes.
            compact = new byte[even && !addEndByteOnEven ? nbrInitialPairs : nbrInitialPairs + 1];

            char[] chars = pCode.ToCharArray();

            for (int i = 0; i < nbrInitialPairs; i++)
            {
                // Byte i takes digits 2i and 2i+1, so "12345" gives 0x12 and then 0x34.
                compact[i] = ByteLE(chars[2 * i], chars[1 + (2 * i)]);
            }
            if (even && addEndByteOnEven == true)
            {
                // "1234" with the end byte becomes 12 34 C0; when no digits remain after
                // stripping, the result is the single byte C0.
                compact[nbrInitialPairs] = 0xC0;
            }
            else if (!even)
            {
                // The odd last digit takes the high nibble, so "12345" ends with 0x5C.
                compact[nbrInitialPairs] = ByteLE(chars[nbrInitialPairs * 2], 0x0C);
            }

            return compact;
        }

        /// <summary>
        /// Always appends the end byte on an even count, so both even and odd inputs end with a
        /// terminating nibble or byte.
        /// </summary>
        public static byte[] Compress(string pCode)
        {
            return DumpHelper.Compress(pCode, true);
        }

        /// <summary>
        /// Works like Compress but always returns nbrInitialPairs + 1 bytes. An odd last digit is
        /// padded with a zero low nibble ("123" gives 12 30), and an even count leaves the last
        /// byte 0 ("1234" gives 12 34 00). There is no empty check, so null throws from the regex.
        /// </summary>
        public static byte[] CompressByQuartet(string pCode)
        {
            pCode = _numberOnly.Replace(pCode, "");
            int countDigits = pCode.Length;

            //eg. countDigits = 11, so nbrInitialPairs = 5
            int nbrInitialPairs = countDigits >> 1;
            //eg. if countDigits = 11 then countByte = 6 or if countDigits = 12 then countByte = 7
            byte[] compact;

            bool even = countDigits == (nbrInitialPairs << 1);
            compact = new byte[nbrInitialPairs + 1];

            char[] chars = pCode.ToCharArray();

            for (int i = 0; i < nbrInitialPairs; i++)
            {
                compact[i] = ByteLE(chars[2 * i], chars[1 + (2 * i)]);
            }
            if (!even)
            {
                compact[nbrInitialPairs] = ByteLE(chars[nbrInitialPairs * 2], 0x0);
            }

            return compact;
        }

        #endregion

        #region Helper

        /// <summary>
        /// Maps the listed accented Latin letters to their plain letter and double quotes to single
        /// quotes, turns any other character above 127 into '_', trims trailing whitespace and
        /// optionally upper-cases; null gives an empty string. Label and tariff lookups compare
        /// stored values against this cleaned, upper-cased form.
        /// </summary>
        public static string Clean(object pObjToClean, bool pToUpper)
        {
            if (pObjToClean == null)
            {
                return string.Empty;
            }
            string objString = Convert.ToString(pObjToClean);
            char[] tchars = objString.ToCharArray();
            for (int i = 0; i < tchars.Length; i++)
            {
                // Each branch rewrites one character and uses continue, so later tests never see a
                // character that has already been replaced.
                if (tchars[i].ToString().Equals("à"))
                {
                    tchars[i] = 'a';
                    continue;
                }
                if (tchars[i].ToString().Equals("â"))
                {
                    tchars[i] = 'a';
                    continue;
                }
                if (tchars[i].ToString().Equals("ä"))
                {
                    tchars[i] = 'a';
                    continue;
                }
                if (tchars[i].ToString().Equals("ã"))
                {
                    tchars[i] = 'a';
                    continue;
                }
                if (tchars[i].ToString().Equals("é"))
                {
                    tchars[i] = 'e';
                    continue;
                }
                if (tchars[i].ToString().Equals("è"))
                {
                    tchars[i] = 'e';
                    continue;
                }
                if (tchars[i].ToString().Equals("ê"))
                {
                    tchars[i] = 'e';
                    continue;
                }
                if (tchars[i].ToString().Equals("ë"))
                {
                    tchars[i] = 'e';
                    continue;
                }
                if (tchars[i].ToString().Equals("ì"))
                {
                    tchars[i] = 'i';
                    continue;
                }
                if (tchars[i].ToString().Equals("î"))
                {
                    tchars[i] = 'i';
                    continue;
                }
                if (tchars[i].ToString().Equals("ï"))
                {
                    tchars[i] = 'i';
                    continue;
                }
                if (tchars[i].ToString().Equals("ò"))
                {
                    tchars[i] = 'o';
                    continue;
                }
                if (tchars[i].ToString().Equals("ô"))
                {
                    tchars[i] = 'o';
                    continue;
                }
                if (tchars[i].ToString().Equals("ö"))
                {
                    tchars[i] = 'o';
                    continue;
                }
                if (tchars[i].ToString().Equals("õ"))
                {
                    tchars[i] = 'o';
                    continue;
                }
                if (tchars[i].ToString().Equals("ù"))
                {
                    tchars[i] = 'u';
                    continue;
                }
                if (tchars[i].ToString().Equals("û"))
                {
                    tchars[i] = 'u';
                    continue;
                }
                if (tchars[i].ToString().Equals("ü"))
                {
                    tchars[i] = 'u';
                    continue;
                }
                if (tchars[i].ToString().Equals("ñ"))
                {
                    tchars[i] = 'n';
                    continue;
                }
                if (tchars[i].ToString().Equals("ç"))
                {
                    tchars[i] = 'c';
                    continue;
                }
                if (tchars[i].ToString().Equals("À"))
                {
                    tchars[i] = 'A';
                    continue;
                }
                if (tchars[i].ToString().Equals("Â"))
                {
                    tchars[i] = 'A';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ä"))
                {
                    tchars[i] = 'A';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ã"))
                {
                    tchars[i] = 'A';
                    continue;
                }
                if (tchars[i].ToString().Equals("È"))
                {
                    tchars[i] = 'E';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ê"))
                {
                    tchars[i] = 'E';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ë"))
                {
                    tchars[i] = 'E';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ì"))
                {
                    tchars[i] = 'I';
                    continue;
                }
                if (tchars[i].ToString().Equals("Î"))
                {
                    tchars[i] = 'I';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ï"))
                {
                    tchars[i] = 'I';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ò"))
                {
                    tchars[i] = 'O';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ô"))
                {
                    tchars[i] = 'O';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ö"))
                {
                    tchars[i] = 'O';
                    continue;
                }
                if (tchars[i].ToString().Equals("Õ"))
                {
                    tchars[i] = 'O';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ù"))
                {
                    tchars[i] = 'U';
                    continue;
                }
                if (tchars[i].ToString().Equals("Û"))
                {
                    tchars[i] = 'U';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ü"))
                {
                    tchars[i] = 'U';
                    continue;
                }
                if (tchars[i].ToString().Equals("Ñ"))
                {
                    tchars[i] = 'N';
                    continue;
                }
                if (tchars[i].ToString().Equals("\""))
                {
                    tchars[i] = '\'';
                    continue;
                }
                // Reached only by characters that no branch above matched, so anything outside
                // 7-bit ASCII that is not listed ends up as '_'.
                if (tchars[i] > 127)
                {
                    tchars[i] = '_';
                    continue;
                }
            }

            objString = new string(tchars);
            objString = objString.TrimEnd();
            pObjToClean = objString.TrimStart();
            if (pToUpper)
            {
                // ToUpper follows the current culture's casing rules.
                return objString.ToUpper();
            }
            return objString;
        }

        /// <summary>
        /// Keeps only the digit characters, so "(01) 23-45" gives "012345"; null gives an empty
        /// string.
        /// </summary>
        public static string CleanPhone(object pObjToClean)
        {
            if (pObjToClean == null)
            {
                return string.Empty;
            }
            string objString = Convert.ToString(pObjToClean);
            return _numberOnly.Replace(objString, "");
        }

        /// <summary>
        /// A null argument throws ArgumentNullException from Regex.Match.
        /// </summary>
        public static bool IsNumerique(string pStringValue)
        {
            return _isNumberAllowNegative.Match(pStringValue).Success;
        }

        #endregion

        #region Convert

        /// <summary>
        /// Null passes the DBNull test, but Convert.ToString(null) is empty, so null, DBNull and
        /// empty strings all give false.
        /// </summary>
        public static bool HasValue(object pObject)
        {
            return (pObject != DBNull.Value) && !string.IsNullOrEmpty(Convert.ToString(pObject));
        }

        /// <summary>
        /// Null, DBNull and any value whose string form is empty give string.Empty; anything else
        /// gives its current-culture string form.
        /// </summary>
        public static string GetString(object pObject)
        {
            if ((pObject == null) || (pObject == DBNull.Value) || string.IsNullOrEmpty(Convert.ToString(pObject)))
            {
                return string.Empty;
            }
            return Convert.ToString(pObject);
        }

        /// <summary>
        /// Null and DBNull map to false. Strings convert only from "True" or "False" in any case,
        /// and other strings throw FormatException; a nonzero number gives true.
        /// </summary>
        public static bool GetBoolean(object pObject)
        {
            if ((pObject == null) || (pObject == DBNull.Value))
            {
                return false;
            }
            return Convert.ToBoolean(pObject);
        }

        /// <summary>
        /// Null and DBNull map to 0. Other values go through Convert.ToInt32, which rounds doubles
        /// to the nearest even integer and throws on non-numeric or out-of-range input.
        /// </summary>
        public static int GetInt(object pObject)
        {
            if ((pObject == null) || (pObject == DBNull.Value))
            {
                return 0;
            }
            return Convert.ToInt32(pObject);
        }

        /// <summary>
        /// Null and DBNull map to DateTime.MinValue, which callers can test for as the no-date
        /// value.
        /// </summary>
        public static DateTime GetDate(object pObject)
        {
            if ((pObject == null) || (pObject == DBNull.Value))
            {
                return DateTime.MinValue;
            }
            return Convert.ToDateTime(pObject);
        }

        #endregion

        #region lecture Code Barre

        /// <summary>
        /// Reads the first seven characters of the 12-character identifier, so "000004200003" gives
        /// 42; shorter input throws.
        /// </summary>
        public static int GetIdRepFromIdRepCaisse(string IdRepIdCaisse)
        {
            int result = 0;
            result = Convert.ToInt32(IdRepIdCaisse.Substring(0, 7));
            return result;
        }

        /// <summary>
        /// Reads characters 7 to 11, so "000004200003" gives 3.
        /// </summary>
        public static int GetIdCaisseFromIdRepCaisse(string IdRepIdCaisse)
        {
            int result = 0;
            result = Convert.ToInt32(IdRepIdCaisse.Substring(7, 5));
            return result;
        }

        /// <summary>
        /// Drops the two-character prefix and returns the next twelve characters, the layout
        /// GetIdRepCaisse builds; anything after them, such as check digits, is ignored. Codes
        /// under 14 characters return null, so callers must check for null before splitting.
        /// </summary>
        public static string GetIdRepIdRepCaisseFromCodeBarre(string pCodeBarre)
        {
            string idRepCaisse = string.Empty;
            // si la longueur du code barre est inférieure 14
            if (pCodeBarre.Length < 14)
            {
                return null;
            }
            idRepCaisse = pCodeBarre.Substring(2, 12);
            return idRepCaisse;
        }

        #endregion

        #region Code Barre

        /// <summary>
        /// Builds the prefix "15", then pCleNorverex padded to 7 digits, pPosteCle to 5 and
        /// pBilletCle to 6, then six digits computed from those twenty characters. "D" formats set
        /// only a minimum width, so longer or negative values widen the code and shift every later
        /// field.
        /// </summary>
        public static string ComputeBarCodeMibevel(int pBilletCle, int pCleNorverex, int pPosteCle)
        {
            string theBarCode = string.Empty;
            theBarCode += "15";//** 2 = prefixe


            theBarCode += pCleNorverex.ToString("D7");//**7 = Idepresentation       


            theBarCode += pPosteCle.ToString("D5");//**5 = code IDCaisse


            theBarCode += pBilletCle.ToString("D6");//**6 = code IDBillet

            // The key is computed on the twenty characters before it is appended, so a reader
            // verifies a code by recomputing on its first twenty characters.
            string strNorverexValidationcode = ComputeNorverexValidationKey(theBarCode);
            theBarCode += strNorverexValidationcode;
            //code barre à 26 chiffres sans key simplifié
            return theBarCode;
        }

        /// <summary>
        /// Hashes the ASCII bytes with MD5 and turns six hash bytes, taken at indexes 9, 2, 14, 7,
        /// 10 and 1 in that order, into one decimal digit each.
        /// </summary>
        public static string ComputeNorverexValidationKey(string pCodeBar)
        {
            string returnValue = string.Empty;
            byte[] bySrc = System.Text.Encoding.ASCII.GetBytes(pCodeBar);

            byte[] tMD5Bytes = GetBytesMD5(bySrc);

            byte[] tPartDpk1 = new byte[] { tMD5Bytes[9], 0x00, 0x00, 0x00 };
            byte[] tPartDpk2 = new byte[] { tMD5Bytes[2], 0x00, 0x00, 0x00 };
            byte[] tPartDpk3 = new byte[] { tMD5Bytes[14], 0x00, 0x00, 0x00 };
            byte[] tPartDpk4 = new byte[] { tMD5Bytes[7], 0x00, 0x00, 0x00 };
            byte[] tPartDpk5 = new byte[] { tMD5Bytes[10], 0x00, 0x00, 0x00 };
            byte[] tPartDpk6 = new byte[] { tMD5Bytes[1], 0x00, 0x00, 0x00 };

            int dpk1 = 0;
            int dpk2 = 0;
            int dpk3 = 0;
            int dpk4 = 0;
            int dpk5 = 0;
            int dpk6 = 0;

            // With the hash byte first and zeros after, ToInt16 on a little-endian machine yields
            // the byte value 0–255, and % 10 keeps its last decimal digit; 0xAB = 171 gives 1.
            dpk1 = BitConverter.ToInt16(tPartDpk1, 0) % 10;
            dpk2 = BitConverter.ToInt16(tPartDpk2, 0) % 10;
            dpk3 = BitConverter.ToInt16(tPartDpk3, 0) % 10;
            dpk4 = BitConverter.ToInt16(tPartDpk4, 0) % 10;
            dpk5 = BitConverter.ToInt16(tPartDpk5, 0) % 10;
            dpk6 = BitConverter.ToInt16(tPartDpk6, 0) % 10;

            returnValue = string.Format("{0}{1}{2}{3}{4}{5}", dpk1, dpk2, dpk3, dpk4, dpk5, dpk6);

            return returnValue;
        }

        /// <summary>
        /// Returns null when hashing throws, instead of passing the exception on.
        /// </summary>
        private static byte[] GetBytesMD5(byte[] pBytes)
        {
            byte[] data = null;
            try
            {
                data = GetMD5HashBytes(pBytes);

                return data;
            }
            catch
            {
            }
            return data;
        }

        #endregion

        /// <summary>
        /// Splits on commas without trimming, so "" gives one empty entry and "a,,b" keeps an empty
        /// middle entry.
        /// </summary>
        public static List<string> Expode(string pOidsString)
        {
            List<string> result = new List<string>();
            result.AddRange(pOidsString.Split(','));
            return result;
        }

        /// <summary>
        /// The comparison depends on order: the lists must have the same count, and each pair at
        /// the same index must be equal by Equals.
        /// </summary>
        public static bool ListEquals<T>(IList<T> pList1, IList<T> pList2)
        {
            if (pList1.Count != pList2.Count)
            {
                return false;
            }

            for (int i = 0; i < pList1.Count; i++)
            {
                if (!pList1[i].Equals(pList2[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the bytes into a "Dump" folder under the application base directory, creating the
        /// folder if needed, in a file named from the current tick count. Any error is swallowed.
        /// </summary>
        public static void SaveToDisk(byte[] pBytes)
        {
            try
            {
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dump")))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dump"));
                }

                using (System.IO.FileStream BinaryFile = new System.IO.FileStream(System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dump"), DateTime.Now.Ticks + "_Dump.bin"), System.IO.FileMode.Create))
                {
                    // Writes to a data block of bytes to this file stream from an addressed array of bytes.
                    BinaryFile.Write(pBytes, 0, pBytes.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shared ASCII encoder used by GetAscii for both encoding and decoding.
        /// </summary>
        static System.Text.ASCIIEncoding encode = new System.Text.ASCIIEncoding();

        /// <summary>
        /// Round-trips the text through ASCII, so each character above 127 comes back as '?'.
        /// </summary>
        public static string GetAscii(string pString)
        {
            // get a byte version of the string
            byte[] encodebytes = encode.GetBytes(pString);

            // convert the Bytes Array to a ascii encoded string
            return encode.GetString(encodebytes);
        }

        /// <summary>
        /// Reads columns 0 and 1 of each row as ints and formats them with GetIdRepCaisse(int,int);
        /// DBNull values make Convert.ToInt32 throw.
        /// </summary>
        public static List<string> GetIdRepCaisse(DataTable pDataTable)
        {
            List<string> result = new List<string>();
            foreach (DataRow dr in pDataTable.Rows)
            {
                result.Add(GetIdRepCaisse(Convert.ToInt32(dr[0]), Convert.ToInt32(dr[1])));
            }
            return result;
        }

        /// <summary>
        /// Pads IdRep to 7 digits and IdCaisse to 5; 42 and 3 give "000004200003", which
        /// GetIdRepFromIdRepCaisse and GetIdCaisseFromIdRepCaisse split back.
        /// </summary>
        public static string GetIdRepCaisse(int IdRep, int IdCaisse)
        {
            string result = string.Empty;
            result += IdRep.ToString("D7");
            result += IdCaisse.ToString("D5");
            return result;
        }
    }
}
