/*
 * Holds one folder change as the affected directory, a second directory used only for renames, and
 * the kind of change. Every property has a public setter, so any part can be replaced after
 * construction.
 */
namespace LanreNor
{
    public class FolderChangeEvent
    {
        private System.IO.DirectoryInfo _oldPath;
        private System.IO.DirectoryInfo _newPath;
        private EventChangeType _event;

        public System.IO.DirectoryInfo OldPath
        {
            get
            {
                return this._oldPath;
            }
            set
            {
                this._oldPath = value;
            }
        }

        public System.IO.DirectoryInfo NewPath
        {
            get
            {
                return this._newPath;
            }
            set
            {
                this._newPath = value;
            }
        }

        public EventChangeType Event
        {
            get
            {
                return this._event;
            }
            set
            {
                this._event = value;
            }
        }

        /// <summary>
        /// For single-path events NewPath starts as null, so readers must check it before use.
        /// </summary>
        public FolderChangeEvent(System.IO.DirectoryInfo oldPath, EventChangeType e)
        {
            this._oldPath = oldPath;
            this._newPath = null;
            this._event = e;
        }

        /// <summary>
        /// Always records RENAMED, with oldPath as the source and newPath as the target; neither
        /// argument is checked for null.
        /// </summary>
        public FolderChangeEvent(System.IO.DirectoryInfo oldPath, System.IO.DirectoryInfo newPath)
        {
            this._oldPath = oldPath;
            this._newPath = newPath;
            this._event = EventChangeType.RENAMED;
        }
    }
}
