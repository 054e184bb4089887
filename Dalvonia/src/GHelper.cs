using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// The programs' strings, images and message boxes.
    /// </summary>
    public static class GHelper
    {
        #region Resources

        private static Dictionary<string, string> _dicStrings;
        private static readonly object _lock = new object();

        /// <summary>
        /// The text of a string id from the table shipped in the assembly (Resources/Strings.txt);
        /// the id itself when the table has none.
        /// </summary>
        public static string GetResourceString(string sId, bool bDefault = false)
        {
            lock (_lock)
            {
                if (_dicStrings == null)
                {
                    _dicStrings = new Dictionary<string, string>();
                    using (Stream oStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dalvonia.Strings.txt"))
                    using (StreamReader oReader = new StreamReader(oStream))
                    {
                        string sLine;
                        while ((sLine = oReader.ReadLine()) != null)
                        {
                            int nPos = sLine.IndexOf('=');
                            if (nPos > 0 && !sLine.StartsWith("#"))
                            {
                                _dicStrings[sLine.Substring(0, nPos)] = sLine.Substring(nPos + 1).Replace("\\n", "\n");
                            }
                        }
                    }
                }
                string sText;
                return _dicStrings.TryGetValue(sId, out sText) ? sText : sId;
            }
        }

        /// <summary>
        /// The art of an id. The art is not part of this build: ids starting with ICO_ give a
        /// blank icon, the others a blank 16x16 image.
        /// </summary>
        public static object GetResourceObject(string sId)
        {
            Bitmap oBitmap = new Bitmap(32, 32);
            if (sId.StartsWith("ICO_"))
            {
                return Icon.FromHandle(oBitmap.GetHicon());
            }
            oBitmap.Dispose();
            return new Bitmap(16, 16);
        }

        public static string GetFont()
        {
            return "Arial";
        }

        #endregion

        #region Formatting

        public static string SizeFormat(long nBytes)
        {
            return SizeFormat((ulong)Math.Max(0, nBytes));
        }

        public static string SizeFormat(ulong nBytes)
        {
            string[] arrUnits = { "B", "KB", "MB", "GB", "TB" };
            double dSize = nBytes;
            int nUnit = 0;
            while (dSize >= 1024 && nUnit < arrUnits.Length - 1)
            {
                dSize /= 1024;
                nUnit++;
            }
            return nUnit == 0 ? string.Format("{0} {1}", nBytes, arrUnits[0]) : string.Format("{0:0.##} {1}", dSize, arrUnits[nUnit]);
        }

        public static string SpeedFormat(ulong nBytesPerSecond)
        {
            return SizeFormat(nBytesPerSecond) + "/s";
        }

        #endregion

        #region Messages

        public static DialogResult GMessageBox(string sText, string sCaption, MessageBoxButtons enumButtons, MessageBoxIcon enumIcon, MessageBoxDefaultButton enumDefault = MessageBoxDefaultButton.Button1)
        {
            return MessageBox.Show(sText, sCaption, enumButtons, enumIcon, enumDefault);
        }

        public class EmailValidator
        {
            private static readonly Regex _oRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

            public bool IsValidEmail(string sEmail)
            {
                return !string.IsNullOrEmpty(sEmail) && _oRegex.IsMatch(sEmail.Trim());
            }
        }

        #endregion
    }
}
