/*
 * Extension categories numbered from one, so the default zero matches no member.
 */
namespace Dalvonia.DataXMlHandler
{
    public enum FilesExtensionsTypes
    {
        OfficeFiles = 1,
        FinancialFiles,
        Photoes,
        Music,
        Videos,
        Misc,
        Custom,
        RAWImage,
        NotSet
    }
}
