namespace Dalvonia
{
    /// <summary>
    /// The signed-in account and chosen machine the restore browser works for.
    /// </summary>
    public class GetFilesAndFolders
    {
        public class UserInfo
        {
            public string UserName = "";
            public string Password = "";
            public string GUID = "";
            public string EncryptionPassword = "";
            public int MachineFlags;
            public bool IsEncrypted;

            public void Clear()
            {
                UserName = "";
                Password = "";
                GUID = "";
                EncryptionPassword = "";
                MachineFlags = 0;
                IsEncrypted = false;
            }
        }
    }
}
