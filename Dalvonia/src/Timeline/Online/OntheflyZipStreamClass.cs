/*
 * Compresses data handed over in chunks into one zip entry held in memory, encrypted with AES-256
 * when asked, using the password from the online settings. A caller builds the object, feeds bytes
 * through vCompress, then ends the archive with vCloseCompressedStream or writes it out with
 * vSaveCompressedStream. vResetZipMemoryStream rewrites the buffer from a given offset and can
 * persist resume info for the file. State files live in the online temp folder and are named by
 * hashing the file path, so every state method must receive the same path to reach the same files.
 * vClear only drops both stream references.
 */
using System;
using System.IO;
using Ionic.Zlib;
using Ionic.Zip;
using Ionic;
using System.Xml.Serialization;
using System.Xml;
using Dalvonia;

namespace Timeline.Online
{
    public class OntheflyZipStreamClass
    {
        /// <summary>
        /// Holds the whole zip archive as it is built; it is typed MemoryStream, so CustomStream
        /// derives from MemoryStream.
        /// </summary>
        public MemoryStream oCompressedOutputStream;
        ZipOutputStream oZipStream;

        public OntheflyZipStreamClass(bool bInEncryptedFile)
        {                   
            oCompressedOutputStream = new CustomStream();
            // Preallocates 20 MiB (20 × 1024 × 1024 bytes) of buffer.
            oCompressedOutputStream.Capacity=20971520;
            // The true argument leaves the memory stream open when the zip stream closes, which
            // lets vSaveCompressedStream read the buffer after Close.
            oZipStream = new ZipOutputStream(oCompressedOutputStream, true);
            // Zip64 is forced so that sizes and offsets past the classic 4 GiB zip limits stay
            // representable.
            oZipStream.EnableZip64 = Zip64Option.Always;
            
            oZipStream.CompressionLevel = Ionic.Zlib.CompressionLevel.Level6;

            if (bInEncryptedFile)
            {
                oZipStream.Encryption = EncryptionAlgorithm.WinZipAes256;
                // The password is read when the object is built, so later settings changes don't
                // affect this archive.
                oZipStream.Password = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
            }

            
            // All data passed to vCompress goes into this one entry, named temp.
            oZipStream.PutNextEntry("temp");
        }

        public void vCompress(byte[] buffer, int count)
        {
            oZipStream.Write(buffer, 0, count);
            // Flushing after each chunk pushes what the compressor has produced into the memory
            // buffer.
            oZipStream.Flush();
            oCompressedOutputStream.Flush();
            
        }

        public void vSaveCompressedStream(string sFileName)
        {
            // Closing writes the zip's central directory; only after this is the buffer a complete
            // archive.
            oZipStream.Close();

            // Create mode replaces an existing file of the same name, so the file holds this one
            // archive.
            using (FileStream fs = new FileStream("D:\\Test_BeforeSplit" + sFileName + ".zip",FileMode.Create, FileAccess.Write))
            {
                oCompressedOutputStream.Seek(0, SeekOrigin.Begin);
                byte[] dataByteArray = new byte[oCompressedOutputStream.Length];
                      
                // Length is cast to int, so this copy requires the buffer to be under 2 GiB.
                int nReadCount = oCompressedOutputStream.Read(dataByteArray, 0, (int)oCompressedOutputStream.Length);
                fs.Write(dataByteArray, 0, nReadCount);
                fs.Flush();
            }
            

        }

        public void vResetZipMemoryStream(int nPositiontoSeek, MemoryStream oRemaing, CompressedFileInfo ofile, bool bSaveSta = false)
        {

            // The write below overwrites bytes from this offset onward and extends the stream only
            // if it passes the old end.
            oCompressedOutputStream.Seek(nPositiontoSeek, SeekOrigin.Begin);
            // Disposing the reader also disposes oRemaing, and its bytes are read from its current
            // position, not from the start.
            using (StreamReader s = new StreamReader(oRemaing))
            {
                byte[] dataByteArray = new byte[oRemaing.Length];
                int nReadCount = oRemaing.Read(dataByteArray, 0, dataByteArray.Length);
                oCompressedOutputStream.Write(dataByteArray, 0, nReadCount);

                if (bSaveSta)
                {
                    // Records where the rewritten data ends before the info is persisted; for
                    // example, seeking to 100 and writing 30 bytes stores 130.
                    ofile._nSeekPosition = oCompressedOutputStream.Position;
                    vSerialzieRemaingOnDisk(ofile);
            }
            }
            

        }

        public void vSerialzieRemaingOnDisk(CompressedFileInfo ofile)
        {

            // Any stale _Remaing.dat for this file is deleted, and only the XML info is written.
            string stateFile = Path.Combine(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, HashGenerator.sComputeHashForString(ofile._sFileName) + "_Remaing.dat");
            if (File.Exists(stateFile))
                File.Delete(stateFile);           

            // Create mode overwrites the previous info file, which is keyed by the hash of
            // ofile._sFileName, so that value must match the path later given to
            // oReadRemaingFromDisk.
            using (FileStream fs = new FileStream(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath + Path.DirectorySeparatorChar + HashGenerator.sComputeHashForString(ofile._sFileName) + "_CompressedFileInfo.xml", FileMode.Create, FileAccess.ReadWrite))
            {
                XmlSerializer oSerializer = new XmlSerializer(typeof(CompressedFileInfo));
                oSerializer.Serialize(fs, ofile);
            }

        }

        public MemoryStream oReadRemaingFromDisk(string sFilePath, out CompressedFileInfo oSerFileInfo)
        {
            MemoryStream oRetBytes;
            // Any failure while reading or parsing falls back to the same default info used when
            // no file exists.
            try
            {
                string stateFile = Path.Combine(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, HashGenerator.sComputeHashForString(sFilePath) + "_Remaing.dat");
                string stateFileInfo = Settings.GetInstance()._DalvoniaPaths.OnlineTempPath + Path.DirectorySeparatorChar + HashGenerator.sComputeHashForString(sFilePath) + "_CompressedFileInfo.xml";
                // Default info with zero counters and empty text, returned when no saved state
                // exists.
                CompressedFileInfo oFileInfo = new CompressedFileInfo(sFilePath, 0, 0, 0, "");
                if (!File.Exists(stateFileInfo))
                {
                    oSerFileInfo = oFileInfo;
                    return new MemoryStream();
                }
                using (FileStream fs = new FileStream(stateFileInfo, FileMode.Open))
                {
                    XmlSerializer oSerializer = new XmlSerializer(typeof(CompressedFileInfo));
                    XmlTextReader reader = new XmlTextReader(fs);
                    // Refuses DTDs in the saved XML so deserialization reads only plain elements.
                    reader.DtdProcessing = DtdProcessing.Prohibit;

                    oFileInfo = (CompressedFileInfo)oSerializer.Deserialize(reader);
                    oSerFileInfo = oFileInfo;
                }                
                // In every path the returned stream is new and empty; the saved state reaches the
                // caller through oSerFileInfo.
                oRetBytes = new MemoryStream();
                 
            }
            catch (Exception) { oSerFileInfo = new CompressedFileInfo(sFilePath, 0, 0, 0, ""); oRetBytes = new MemoryStream(); }
            return oRetBytes;


        }

        public void vDeleteStateFilesOnComplete(string sFilePath)
        {
            string stateFile = Path.Combine(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, HashGenerator.sComputeHashForString(sFilePath) + "_Remaing.dat");
            string stateFileInfo = Settings.GetInstance()._DalvoniaPaths.OnlineTempPath + Path.DirectorySeparatorChar + HashGenerator.sComputeHashForString(sFilePath) + "_CompressedFileInfo.xml";
            // File.Delete does not throw for a missing file, and other errors are swallowed so
            // cleanup never fails the caller.
            try
            {
                File.Delete(stateFile);
                File.Delete(stateFileInfo);
            }
            catch (Exception)
            { }
        }

        public void vCloseCompressedStream()
        {
            // Ends the archive while keeping it in memory; the memory stream stays open because of
            // the leave-open flag.
            oZipStream.Flush();
            oZipStream.Close();        
        }

        public void vClear()
        {
            if (oZipStream != null)
            {
                // Only drops the references; nothing is flushed or closed here.
                oZipStream = null;
            }
            if (oCompressedOutputStream != null)
            {                       
                oCompressedOutputStream = null;                
            }
        }
    }



}
