/*
 * Value type holding one private file name field, m_sFileName.
 */
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.DataXMlHandler
{
    internal struct BackupEntry
    {
        string m_sFileName;
        
    }
}
