using System;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.ThumbnailsManager
{
    /// <summary>
    /// The preview JPEG that camera RAW files carry, taken out with dcraw ("dcraw -e"); null when
    /// dcraw is not installed or the file has none.
    /// </summary>
    class RAWImagesHandler
    {
        public string sGetRAWThumbnailAsJPEG(string sRAWPath, string sDestinationWithoutExtension)
        {
            try
            {
                string sTarget = sDestinationWithoutExtension + ".jpg";
                Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                ProcessStartInfo oInfo = new ProcessStartInfo("dcraw", "-e -c \"" + sRAWPath + "\"");
                oInfo.UseShellExecute = false;
                oInfo.RedirectStandardOutput = true;
                using (Process oProcess = Process.Start(oInfo))
                using (FileStream fs = File.Create(sTarget))
                {
                    oProcess.StandardOutput.BaseStream.CopyTo(fs);
                    oProcess.WaitForExit();
                    if (oProcess.ExitCode == 0 && fs.Length > 0)
                    {
                        return sTarget;
                    }
                }
                File.Delete(sTarget);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("RAW preview not extracted from " + sRAWPath + ": " + ex.Message);
            }
            return null;
        }
    }
}
