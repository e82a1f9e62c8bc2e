/*
 * Keeps version, boot version, four serial-number registers and hardware-version strings, and
 * converts them between dotted text, packed integers and hex register values. Every field starts
 * at -1 or an empty string until a setter or BuildNumberSN fills it. GetNumVH and GetNumVS turn
 * dotted text into integers so that CheckOldVH and CheckGoodVS can compare versions. BuildNumberSN
 * and GetSerialNumberFromRegisters convert a hex serial string to four registers and back, and
 * LookForVH reads a hardware version from a tab-separated file.
 */
using System;
using System.Collections.Generic;

namespace ZalleTo
{

    public class ZalleTo
    {
        // Public properties for accessing version information
        public short VER_MAJ
        {
            get { return m_nVerMaj; }
            set { m_nVerMaj = value; }
        }

        public short VER_MIN
        {
            get { return m_nVerMin; }
            set { m_nVerMin = value; }
        }

        public short VER_REV
        {
            get { return m_nVerRev; }
            set { m_nVerRev = value; }
        }

        public short VER_BUILD
        {
            get { return m_nVerBuild; }
            set { m_nVerBuild = value; }
        }

        public short BOOT_MAJ
        {
            get { return m_nBootMaj; }
            set { m_nBootMaj = value; }
        }

        public short BOOT_MIN
        {
            get { return m_nBootMin; }
            set { m_nBootMin = value; }
        }

        public short BOOT_REV
        {
            get { return m_nBootRev; }
            set { m_nBootRev = value; }
        }

        public short SN1
        {
            get { return m_nSN1; }
            set { m_nSN1 = value; }
        }

        public short SN2
        {
            get { return m_nSN2; }
            set { m_nSN2 = value; }
        }

        public short SN3
        {
            get { return m_nSN3; }
            set { m_nSN3 = value; }
        }

        public short SN4
        {
            get { return m_nSN4; }
            set { m_nSN4 = value; }
        }

        public string FILE_APP
        {
            get { return m_sFileApp; }
            set { m_sFileApp = value; }
        }

        public string FILE_EEPROM
        {
            get { return m_sFileEeprom; }
            set { m_sFileEeprom = value; }
        }

        public string FILE_APP_NAME
        {
            get { return m_sFileAppName; }
            set { m_sFileAppName = value; }
        }

        public string FILE_EEPROM_NAME
        {
            get { return m_sFileEepromName; }
            set { m_sFileEepromName = value; }
        }

        public string LAST_VERSION
        {
            get { return m_sLastVersion; }
            set { m_sLastVersion = value; }
        }

        public string VH_MIN
        {
            get { return m_sVHMmin; }
            set { m_sVHMmin = value; }
        }

        public string VH
        {
            get { return m_sVH; }
            set { m_sVH = value; }
        }

        // Private fields initialized to invalid values
        private short m_nVerMaj = -1;
        private short m_nVerMin = -1;
        private short m_nVerRev = -1;
        private short m_nVerBuild = -1;
        private short m_nBootMaj = -1;
        private short m_nBootMin = -1;
        private short m_nBootRev = -1;
        private short m_nSN1 = -1;
        private short m_nSN2 = -1;
        private short m_nSN3 = -1;
        private short m_nSN4 = -1;
        private string m_sFileApp = "";
        private string m_sFileEeprom = "";
        private string m_sFileAppName = "";
        private string m_sFileEepromName = "";
        private string m_sLastVersion = "";
        private string m_sVHMmin = "";
        private string m_sVH = "";

        public ZalleTo()
        {
        }

        // Methods for version calculations and validations

        public int GetNumVH(string sVH)
        {
            // Two parts pack as n*1000+m and three as n*1000000+m*1000+o, so "2.5" gives 2005 and
            // "1.2.3" gives 1002003. Any other part count returns 0, and a non-numeric part makes
            // Convert.ToInt32 throw.
            string[] sArray = sVH.Split('.');
            if (sArray.Length == 2 || sArray.Length == 3)
            {
                int n = Convert.ToInt32(sArray[0]);
                int m = Convert.ToInt32(sArray[1]);
                if (sArray.Length == 2)
                    return n * 1000 + m;
                else
                {
                    int o = Convert.ToInt32(sArray[2]);
                    return n * 1000000 + m * 1000 + o;
                }
            }
            return 0;
        }

        public static int GetNumVS(string sVS, List<short> arVmax = null)
        {
            string[] sArray = sVS.Split('.');
            if (arVmax == null)
            {
                // Default max values: 100, 100, 100, 1000
                arVmax = new List<short> { 100, 100, 100, 1000 };
            }
            // The part count must equal the number of maxima, otherwise the result is 0.
            if (sArray.Length != arVmax.Count)
            {
                return 0;
            }
            int n = 0;
            for (short i = (short)(sArray.Length - 1); i >= 0; i--)
            {
                int m = Convert.ToInt32(sArray[i]);
                // Each field weighs the product of the maxima after it.
                for (short j = (short)(i + 1); j < sArray.Length; j++)
                {
                    m *= arVmax[j];
                }
                n += m;
            }
            return n;
        }

        public int GetNumVerBoot()
        {
            // Boot 1.2.3 gives 10203. Unset -1 fields give a negative result.
            return (m_nBootMaj * 10000) + (m_nBootMin * 100) + m_nBootRev;
        }

        public int GetCurrentNumVSNoBuild()
        {
            // These weights differ from GetNumVS, so the results of the two methods cannot be
            // compared with each other. Version 1.2.3 gives 102003.
            return (m_nVerMaj * 100000) + (m_nVerMin * 1000) + (m_nVerRev);
        }

        public string LookForVH(string sFileSN, string sSN, short nQDigit = 2)
        {
            System.IO.StreamReader file;
            file = new System.IO.StreamReader(sFileSN);
            string line;
            string VH = "";
            // The first line is a header that names the columns. Data lines are matched by
            // position against those columns.
            string sHeader = file.ReadLine();
            // An empty file has no header and so no columns
            string[] arSplit = (sHeader ?? "").Split('\t');
            short nSnColNum = -1;
            short nHwColNum = -1;

            for (short i = 0; i < arSplit.Length && (nSnColNum < 0 || nHwColNum < 0); i++)
            {
                if (arSplit[i] == "sn_edna_format")
                    nSnColNum = i;
                else if (arSplit[i] == "HW_version")
                    nHwColNum = i;
            }

            // The scan runs only when both the serial and hardware columns were found in the
            // header.
            while (nSnColNum >= 0 && nHwColNum >= 0 && nSnColNum != nHwColNum && (line = file.ReadLine()) != null)
            {
                if (line.Contains(sSN))
                {
                    string[] arSplit2 = line.Split('\t');
                    // A line only counts when its trimmed serial column equals sSN exactly.
                    // Otherwise a substring hit such as "12" inside "123" would match.
                    if ((nSnColNum < arSplit2.Length) && arSplit2[nSnColNum].Trim() == sSN && (nHwColNum < arSplit2.Length))
                    {
                        VH = arSplit2[nHwColNum];
                        break;
                    }
                    // A line that contains sSN but lacks an exact match sets a "1.0" (or "1.0.0")
                    // default. A later exact match still overwrites it.
                    if (VH.Length == 0)
                    {
                        VH = "1.0" + (nQDigit == 3 ? ".0" : "");
                    }
                }
            }
            if (VH.Length == 0)
            {
                // No matching line, or missing columns, yields the highest value. nQDigit 3 adds a
                // third part so the result suits three-part comparisons in GetNumVH.
                VH = "999.999" + (nQDigit == 3 ? ".999" : "");
            }
            file.Close();
            return VH;
        }

        public void BuildNumberSN(string sSN)
        {
            // The string is reversed, right-padded with '0' to 16 characters and cut into four
            // 4-digit hex chunks. For example, "1A2B" becomes "B2A1000000000000", so SN1 = 0xB2A1,
            // stored as short -19807, and SN2 to SN4 = 0. Only the last 16 characters of a longer
            // input are used.
            char[] arChar = sSN.ToCharArray();
            Array.Reverse(arChar);
            sSN = new string(arChar);
            while (sSN.Length < 16)
                sSN += "0";

            m_nSN1 = (short)int.Parse(sSN.Substring(0, 4), System.Globalization.NumberStyles.HexNumber);
            m_nSN2 = (short)int.Parse(sSN.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);
            m_nSN3 = (short)int.Parse(sSN.Substring(8, 4), System.Globalization.NumberStyles.HexNumber);
            m_nSN4 = (short)int.Parse(sSN.Substring(12, 4), System.Globalization.NumberStyles.HexNumber);
        }

        public string GetSerialNumberFromRegisters()
        {
            // Each register is written as four uppercase hex digits, high byte first. Reversing
            // the result and stripping leading zeros undoes BuildNumberSN: "B2A1" plus twelve
            // zeros gives back "1A2B". Leading zeros of the original serial are lost.
            string sSN = $"{((ushort)m_nSN1 >> 8):X2}{((ushort)m_nSN1 & 0xFF):X2}{((ushort)m_nSN2 >> 8):X2}{((ushort)m_nSN2 & 0xFF):X2}{((ushort)m_nSN3 >> 8):X2}{((ushort)m_nSN3 & 0xFF):X2}{((ushort)m_nSN4 >> 8):X2}{((ushort)m_nSN4 & 0xFF):X2}";
            char[] arChar = sSN.ToCharArray();
            Array.Reverse(arChar);
            sSN = new string(arChar);
            while (sSN.Length > 0 && sSN[0] == '0')
                sSN = sSN.Substring(1);
            // Text from the first 'F' onward is dropped, unless the 'F' is the first character.
            if (sSN.IndexOf('F') > 0)
                sSN = sSN.Substring(0, sSN.IndexOf('F'));
            return sSN;
        }

        public bool CheckOldVH()
        {
            // Both strings need the same part count, since "2.5" (2005) is smaller than "1.0.0"
            // (1000000).
            return GetNumVH(m_sVH) < GetNumVH(m_sVHMmin);
        }

        public bool CheckGoodVS()
        {
            // LAST_VERSION must have four dot-separated parts; otherwise it packs to 0.
            return GetNumVS(GetCurrentVS()) == GetNumVS(m_sLastVersion);
        }

        public string GetCurrentVS()
        {
            // Unset fields make this "-1.-1.-1.-1", which GetNumVS still parses.
            return $"{m_nVerMaj}.{m_nVerMin}.{m_nVerRev}.{m_nVerBuild}";
        }

        public int GetBuildVersion()
        {
            // This returns -1 until VER_BUILD is set.
            return m_nVerBuild;
        }
    }
}
