/*
 * Exposes a backup version's size, date, version number and original number, plus two display
 * strings computed on each read. Size formats FileSize through a helper, and ModDate builds a
 * 12-hour timestamp whose layout depends on a persisted setting.
 */
using System;

namespace QuavaNix.Restore
{   
    public struct ViewInfo
    {
        public DateTime ModificationDate { get ; set ; }
        public UInt64 FileSize { get ; set; }
        public String VersionNumber { get; set; }
        public int OriginalVnum { get; set; }

        public string Size { get { return Dalvonia.GHelper.SizeFormat(FileSize); } }
        public string ModDate
        {
            get
            {
                Dalvonia.Settings st = Dalvonia.Settings.GetInstance();
                // The setting is re-read on every get. A null value converts to 0, which selects
                // the month-first layout.
                int date_format = Convert.ToInt32(st.GetValue("AppConfig:EditionMode", Dalvonia.Settings.SettingsType.Permanent));
                int hour = ModificationDate.Hour;
                string pm_am = "AM";
                // Converts the 24-hour clock to 12-hour: 0 becomes 12 AM, 12 becomes 12 PM, and 15
                // becomes 3 PM.
                if (hour == 0)
                {
                    hour = 12;
                }
                else if (hour >= 12)
                {
                    hour %= 12;
                    pm_am = "PM";
                    if (hour == 0)
                    {
                        hour = 12;
                    }
                }
                // Pads each part to two digits, so 7 becomes "07". The year is not padded.
                string sDay = string.Format(ModificationDate.Day < 10 ? "0{0}" : "{0}", ModificationDate.Day);
                string sMonth = string.Format(ModificationDate.Month < 10 ? "0{0}" : "{0}", ModificationDate.Month);
                string sYear = string.Format("{0}", ModificationDate.Year);
                string sHour = string.Format(hour < 10 ? "0{0}" : "{0}", hour);
                string sMinute = string.Format(ModificationDate.Minute < 10 ? "0{0}" : "{0}", ModificationDate.Minute);
                string sSecond = string.Format(ModificationDate.Second < 10 ? "0{0}" : "{0}", ModificationDate.Second);
                // For 14:05:09, layout 0 ends "02:05:09 PM", and any other value ends "PM
                // 02:05:09".
                return date_format == 0
                           ? String.Format("{0}/{1}/{2} {3}:{4}:{5} {6}", sMonth, sDay, sYear, sHour, sMinute, sSecond, pm_am)
                           : String.Format("{0}/{1}/{2} {3} {4}:{5}:{6}", sYear, sMonth, sDay, pm_am, sHour, sMinute, sSecond);
            }
        }
        
    }
}
