// Stand-in for the maker's MSSDUtils library, which can't be had here: the string, INI and
// conversion helpers that Utils calls, written from their callers.
namespace MSSDUtils
{
    using System;
    using System.IO;

    public class cStrings
    {
        /// <summary>
        /// An SQL string literal: the text between single quotes, each inner quote doubled.
        /// </summary>
        public static string sysQuotedStr(string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// The first iLen characters of s, or all of s when it is shorter.
        /// </summary>
        public static string sysLeft(string s, int iLen)
        {
            return (s.Length <= iLen) ? s : s.Substring(0, iLen);
        }

        /// <summary>
        /// s without its first iStart characters, "" when nothing is left.
        /// </summary>
        public static string sysMiddle(string s, int iStart)
        {
            return (s.Length <= iStart) ? "" : s.Substring(iStart);
        }
    }

    public class cIniFile
    {
        /// <summary>
        /// The value of sKey in [sSection] of the INI file, both matched without regard to case;
        /// null when the file, the section or the key is missing.
        /// </summary>
        public static string sysIniReadValue(string sFile, string sSection, string sKey)
        {
            if (!File.Exists(sFile))
            {
                return null;
            }
            bool bInSection = false;
            foreach (string sRawLine in File.ReadAllLines(sFile))
            {
                string sLine = sRawLine.Trim();
                if (sLine.StartsWith("[") && sLine.EndsWith("]"))
                {
                    bInSection = string.Equals(sLine.Substring(1, sLine.Length - 2).Trim(), sSection, StringComparison.OrdinalIgnoreCase);
                }
                else if (bInSection && sLine.Contains("="))
                {
                    int iPos = sLine.IndexOf('=');
                    if (string.Equals(sLine.Substring(0, iPos).Trim(), sKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return sLine.Substring(iPos + 1).Trim();
                    }
                }
            }
            return null;
        }
    }

    public class cConversions
    {
        /// <summary>
        /// The number that s holds, 0 for null or what is not a number.
        /// </summary>
        public static int sysStringToInt(string s)
        {
            int iValue;
            return int.TryParse(s, out iValue) ? iValue : 0;
        }
    }
}
