using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Goheer.EXIF
{
    /// <summary>
    /// The EXIF values of an image by name ("Orientation", "Date Time", "Equip Model",
    /// "Image Description", "Image Title", "Gps IFD"); null for a value the image lacks.
    /// </summary>
    public class EXIFextractor
    {
        private static readonly Dictionary<string, int> _dicTags = new Dictionary<string, int>
        {
            { "Image Description", 0x010E }, { "Equip Model", 0x0110 }, { "Orientation", 0x0112 },
            { "Date Time", 0x0132 }, { "Image Title", 0x0320 }, { "Gps IFD", 0x8825 }
        };

        private readonly Dictionary<int, object> _dicValues = new Dictionary<int, object>();

        public EXIFextractor(ref Bitmap oBitmap, string sSeparator)
        {
            foreach (PropertyItem oItem in oBitmap.PropertyItems)
            {
                object oValue;
                if (oItem.Type == 2)
                {
                    oValue = Encoding.ASCII.GetString(oItem.Value).TrimEnd('\0');
                }
                else if (oItem.Type == 3 && oItem.Value.Length >= 2)
                {
                    oValue = (oItem.Value[0] | (oItem.Value[1] << 8)).ToString();
                }
                else if (oItem.Type == 4 && oItem.Value.Length >= 4)
                {
                    oValue = System.BitConverter.ToUInt32(oItem.Value, 0).ToString();
                }
                else
                {
                    oValue = Encoding.ASCII.GetString(oItem.Value);
                }
                _dicValues[oItem.Id] = oValue;
            }
        }

        public object this[string sName]
        {
            get
            {
                int nTag;
                object oValue;
                return _dicTags.TryGetValue(sName, out nTag) && _dicValues.TryGetValue(nTag, out oValue) ? oValue : null;
            }
        }
    }
}
