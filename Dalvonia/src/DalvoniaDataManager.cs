using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia
{
    /// <summary>
    /// Where each data category lives on this machine: its folders, and the file mask that picks
    /// the category's files in them.
    /// </summary>
    public class DalvoniaDataManager
    {
        #region Types

        public enum DalvoniaData
        {
            Desktop,
            Photo,
            Music,
            Videos,
            Financial,
            Office,
            OfflineBook,
            Bookmark,
            Document,
            Mail
        }

        public class ZDataObj
        {
            public List<ZPath> DataPaths = new List<ZPath>();
            public ZMask Mask = new ZMask();

            public class ZMask
            {
                public enum MaskType
                {
                    INCLUDE,
                    EXCLUDE
                }

                public MaskType type = MaskType.INCLUDE;

                /// <summary>
                /// Masks separated by ';' (e.g. "*.jpg;*.png"); null for every file.
                /// </summary>
                public string stMask;
            }

            public class ZPath
            {
                public enum PathType
                {
                    DIRECTORY,
                    File
                }

                public string stPath;
                public PathType type = PathType.DIRECTORY;
                public bool bIncludeSub = true;
            }
        }

        #endregion

        /// <summary>
        /// The folders and mask of a category. Folders that don't exist on this machine are left out.
        /// </summary>
        public List<ZDataObj> GetDataObject(DalvoniaData enumData, object oReserved)
        {
            string sHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Mono gives the home folder as MyDocuments; the documents folder is Documents in it.
            string sDocuments = Path.Combine(sHome, "Documents");
            switch (enumData)
            {
                case DalvoniaData.Desktop:
                    return lstMake(null, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                case DalvoniaData.Photo:
                    return lstMake("*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.cr2;*.nef;*.dng", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                case DalvoniaData.Music:
                    return lstMake("*.mp3;*.wma;*.wav;*.flac;*.ogg;*.m4a;*.aac", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                case DalvoniaData.Videos:
                    return lstMake("*.mp4;*.avi;*.mkv;*.mov;*.wmv;*.mpg;*.mpeg", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
                case DalvoniaData.Financial:
                    return lstMake("*.qif;*.ofx;*.qfx;*.qdf;*.mny", sDocuments);
                case DalvoniaData.Office:
                    return lstMake("*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.odt;*.ods;*.odp;*.pdf", sDocuments);
                case DalvoniaData.OfflineBook:
                    return lstMake("*.epub;*.mobi;*.azw;*.azw3;*.fb2", sDocuments);
                case DalvoniaData.Bookmark:
                    return lstMake("places.sqlite;Bookmarks", Path.Combine(sHome, ".mozilla"), Path.Combine(sHome, ".config", "chromium"), Path.Combine(sHome, ".config", "google-chrome"));
                case DalvoniaData.Document:
                    return lstMake(null, sDocuments);
                case DalvoniaData.Mail:
                    return lstMake(null, Path.Combine(sHome, ".thunderbird"), Path.Combine(sHome, "Mail"));
                default:
                    return new List<ZDataObj>();
            }
        }

        private static List<ZDataObj> lstMake(string sMask, params string[] arrFolders)
        {
            ZDataObj oData = new ZDataObj();
            oData.Mask.stMask = sMask;
            foreach (string sFolder in arrFolders)
            {
                if (!string.IsNullOrEmpty(sFolder) && Directory.Exists(sFolder))
                {
                    oData.DataPaths.Add(new ZDataObj.ZPath { stPath = sFolder });
                }
            }
            return new List<ZDataObj> { oData };
        }
    }
}
