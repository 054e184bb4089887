/*
 * Turns one image file into a small and a large thumbnail in the thumbnails cache, records a hash
 * of each thumbnail, and writes a GSXML description beside each one. vGenerateThumbs picks the
 * source: ordinary images are used directly, and for a RAW file, when RAW processing is enabled in
 * settings, RAWImagesHandler first extracts a file into the RAW images cache that is used and then
 * deleted. vGenerateBitMapThumb loads the source, builds an EXIF extractor, chooses the sizes and
 * calls sGenerateImageThumbnail twice. That method writes the thumbnail, hashes it and calls
 * vGenerateThumbnailGSXML. The results stay in the public fields sSmallThumbHash, sLargeThumbHash
 * and oExifExtractor, and failures inside thumbnail and GSXML generation are logged instead of
 * thrown.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Drawing.Imaging;
using Goheer.EXIF;
using Dalvonia.CommonTypes;


namespace Dalvonia.ThumbnailsManager
{
    //Class that responsible to generate thumbnails
    //INPUT : original image
    // OUTPUT  : thumb in size of 90x90 pixels and thumb in size of 640x420
    //also GSXML files for each thumb is generated and is saved beside the thumb in the thumbnails cache folder

    class ThumbnailsManager
    {
        /// <summary>
        /// Path the caller passed in; thumbnail file names and the GSXML DestinationPath come from
        /// it even when a RAW-extracted file is the actual image source.
        /// </summary>
        private string                      _sOriginalImagePath;//image path
        /// <summary>
        /// Set only on the RAW path, to the extracted file, so that vGenerateThumbnailGSXML can
        /// read EXIF from that file instead of from the RAW file.
        /// </summary>
        private string                      sRAWThumbPath;
        private HashGenerator               oHashGenerator;
        private BririRo.ThumbnailsGenerator oThumbsGenerator;
        private RAWImagesHandler oRAWHandler;
        private System.Drawing.Bitmap myBitmap;
        /// <summary>
        /// Filled from the last loaded bitmap, which on the RAW path is the extracted file; it
        /// stays null if extraction never succeeded, and sGenerateImageThumbnail passes its
        /// Orientation entry to the generator.
        /// </summary>
        public Goheer.EXIF.EXIFextractor    oExifExtractor;
        /// <summary>
        /// Hash text of each thumbnail file as returned by sGenerateImageThumbnail: empty when that
        /// call failed, and still null if RAW processing was skipped or loading the bitmap threw.
        /// </summary>
        public string                       sLargeThumbHash;
        public string                       sSmallThumbHash;

        //constructor
        public ThumbnailsManager(string sOriginalImagePath)
        {
            _sOriginalImagePath = sOriginalImagePath;
            
            oRAWHandler = new RAWImagesHandler();
            oThumbsGenerator = new BririRo.ThumbnailsGenerator();
        }


        //function to handle the thumbnails
        public void vGenerateThumbs()
        {
            // The extension is lower-cased before the lookup, so the settings list must hold
            // lower-case entries; any extension not in the list goes straight to bitmap
            // thumbnails.
            if (!(Settings.GetInstance().lstRWAImagesExtensions.Contains(Path.GetExtension(_sOriginalImagePath).ToLower())))
            {
                //  if file is not RAW thumbnail - generate thumbnails normally
                vGenerateBitMapThumb(_sOriginalImagePath);
            }
            else
            {
                // When RAW processing is disabled, the RAW file is skipped with only a log line,
                // and the hash fields stay unset.
                if (Settings.GetInstance()._Configurations.EnableRAWProcessing)
                {
                    #region generate RAW thumbnails
                    vGenerateRAWThmb();
                    #endregion
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("RAW Images will not be processed because it is disabled by settings ");
                }
            }
        }

        //Function to generate thumbs for the RAW image format
        private void vGenerateRAWThmb()
        {
            //Extract Thumb and  locate it in the cache
			string sExtractedRAWThumbnail = oRAWHandler.sGetRAWThumbnailAsJPEG(_sOriginalImagePath, Settings.GetInstance()._DalvoniaPaths.RAWImagesCach + Path.GetFileNameWithoutExtension(_sOriginalImagePath));
		
			// A null result means no file was extracted, and no thumbnails are made; the target
			// passed in is the RAW images cache path plus the original file name without
			// extension.
			if (sExtractedRAWThumbnail != null)
			{
				// Kept so that vGenerateThumbnailGSXML can reopen this file and read EXIF for the
				// small thumbnail.
				sRAWThumbPath = sExtractedRAWThumbnail;

				//generate RAW thumbs 
				vGenerateBitMapThumb(sExtractedRAWThumbnail);


				// Deletion must come after vGenerateBitMapThumb, because the GSXML step inside it
				// still reads sRAWThumbPath; if the delete fails, the failure is logged and the
				// file stays in place.
				try
				{//Delete the raw thumb
					File.Delete(sExtractedRAWThumbnail);
				}
				catch (Exception ex)
				{
                    CoreStaticMembers.ologger.LogToFile("Error on Deleting RAW  thumbs for the file ::: " + sExtractedRAWThumbnail + "Ex Message : " + ex.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
				}
			}
        }

        //function to generate bitmap thumbs using BitMap class
        private void vGenerateBitMapThumb(string sOriganlFilePath)
        {
            #region generate Thumbnails
            try
            {
                //Load the image
                myBitmap = new Bitmap(sOriganlFilePath);

                #region extract exif data
                try
                {
                    // "\n" is passed as the extractor's separator, which is why EXIF values are
                    // later stripped of newlines; if this throws, oExifExtractor is left as it was
                    // and thumbnails are still made, only without orientation data.
                    oExifExtractor = new EXIFextractor(ref myBitmap, "\n");
                }
                catch
                { 
                    //failed to generate exif extractor continue with thumb generating
                }
                #endregion

                #region generate small and large thumbs
                // Sizes depend on source width. Up to 120 px, both thumbnails keep the source
                // size. From 121 to 599, the small one is 90x90 and the large keeps the source
                // size. From 600 up, the small is 90x90 and the large is 640 wide by 420 high. For
                // example, a 300x200 image gives a 90x90 small request and a 300x200 large one.
                if (myBitmap.Width > 120)//fix the issue with very small images
                {
                    if (myBitmap.Width < 600)
                    {
                        sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 90, 90, ".Sgsthumb");
                        sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Lgsthumb");
                    }
                    else
                    {
                        sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 90, 90, ".Sgsthumb");
                        // Arguments run height then width, so 420 is the height and 640 the width.
                        sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 420, 640, ".Lgsthumb");
                    }
                }
                else
                {
                    sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Sgsthumb");
                    sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Lgsthumb");
                }
                #endregion
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Error on generating  thumbs for the file :::  " + sOriganlFilePath + "Exception Message " + ex.Message + ".. skipping and continue upload the original file", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
            }
            finally
            {
                // Disposed only after both thumbnails and their GSXML files are written;
                // sGenerateImageThumbnail reopens the file by path and does not use myBitmap.
                if (myBitmap != null)
                {
                    myBitmap.Dispose();
                }
            }
            #endregion
        }


        //function to generate image thumbnails
        //INPUT :  full path for the image file, height and width for the thumb, file extendion for the thumb  - / output : thumb file hash
        private string sGenerateImageThumbnail(string sLocalImagePath, int nHight, int nWidth, string sThumbExtension)
        {
            // Stays empty if hashing fails, and that empty value is still written into the GSXML
            // and returned.
            string sTemp = String.Empty;

            // The file name is the hash of the original path string, then the original extension,
            // then the thumb extension; an original photo.jpg gives <hash>.jpg.Sgsthumb and
            // <hash>.jpg.Lgsthumb, so a RAW source keeps its RAW extension and the same original
            // always maps to the same names.
            try
            {
                //Compute thumb file path
                string sThumbFilePath = Path.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder, HashGenerator.sComputeHashForString(_sOriginalImagePath) + Path.GetExtension(_sOriginalImagePath) + sThumbExtension);


                #region generate the thumb

                //Generate thumb
                if (sThumbExtension == ".Sgsthumb")
                {
                    // The small thumbnail passes 40 and the large one 60 as the fifth argument;
                    // the last argument is the EXIF Orientation entry, or null when no extractor
                    // exists.
                    oThumbsGenerator.vGenerateThumbnail(sLocalImagePath, sThumbFilePath, nHight, nWidth, 40L, oExifExtractor == null ? (Int32?)null : (object)oExifExtractor["Orientation"]);
                }
                else
                {
                    oThumbsGenerator.vGenerateThumbnail(sLocalImagePath, sThumbFilePath, nHight, nWidth, 60L, oExifExtractor == null ? (Int32?)null : (object)oExifExtractor["Orientation"]);
                }
                #endregion


                //Compute thumb hash
                FileStream fs = new FileStream(sThumbFilePath, FileMode.Open);
                try
                {
                    // A new HashGenerator over MD5 is made for each thumbnail and fed the
                    // thumbnail's file stream; its ToString supplies the hash text.
                    oHashGenerator = new HashGenerator(new System.Security.Cryptography.MD5CryptoServiceProvider());
                    oHashGenerator.byteArrComputeHash(fs);

                    sTemp = oHashGenerator.ToString();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("sGenerateImageThumbnail --- Exception while tryingto generate hash for the image :  " + sThumbFilePath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
                }
                finally
                {
                    // Closed before the GSXML step, which reads the same file's length again.
                    fs.Close();
                }

                //Generate gsxml file for the thumb
                vGenerateThumbnailGSXML(sThumbFilePath, _sOriginalImagePath, sTemp, sThumbExtension == ".Sgsthumb" ? true : false);

                //return hash value
                return sTemp;
            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("sGenerateImageThumbnail --- Exception while trying to generate the thumb for the image :  " + sLocalImagePath + "  Ex Message : " + ex.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
                // A failure in building the path, generating the thumbnail or opening it for
                // hashing returns an empty hash, logged with the source path.
                return string.Empty;
            }
        }


        //Function to (CORE) function to generate GSXML file for the image thumbs
        private void vGenerateThumbnailGSXML(string sSource, string sDestination, string sFileHash, bool bSmallThumb)
        {
            // sSource is the thumbnail file and sDestination the original image path, so the XML
            // pairs the thumbnail with a destination derived from the original.
            CoreStaticMembers.ologger.LogToFile("BEGIN oGenerateThumbnailGSXML FUNCITON", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);

            try
            {
                // Backslashes become slashes and colons are dropped, so C:\Pics\a.jpg becomes
                // C/Pics/a.jpg.
                string sTempDestinationPath = sDestination.Replace('\\', '/').Replace(":", "");

                XmlDocument xmldDocument = new XmlDocument();

                XmlNode nodeDeclaration = xmldDocument.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                xmldDocument.AppendChild(nodeDeclaration);


                // Create the root element
                XmlElement eleReportRootNode = xmldDocument.CreateElement("OnlineApi");
                xmldDocument.AppendChild(eleReportRootNode);


                //Create <GSXml> Node
                XmlElement eleOptions = xmldDocument.CreateElement("GSXml");
                eleReportRootNode.AppendChild(eleOptions);



                //SourcePath
                XmlElement eleDataPath = null;
                eleDataPath = xmldDocument.CreateElement("SourcePath");
                eleDataPath.InnerText = sSource;
                eleOptions.AppendChild(eleDataPath);

                // Create DestinationPath node
                XmlElement eleServerHost = xmldDocument.CreateElement("DestinationPath");
                eleServerHost.InnerText = sTempDestinationPath;
                eleOptions.AppendChild(eleServerHost);


                //  If it's system file
                XmlElement eleIsSystem = xmldDocument.CreateElement("IsSystemFile");
                eleIsSystem.InnerText = "False";
                eleOptions.AppendChild(eleIsSystem);


                //  Check if it's thumb
                XmlElement eleIsThumb = xmldDocument.CreateElement("IsThumbnail");
                eleIsThumb.InnerText = "True";
                eleOptions.AppendChild(eleIsThumb);


                //  Item Size
                XmlElement eleItemSize = xmldDocument.CreateElement("UploadSize");
                // UploadSize, UncompressedSize and CompressedSize all take the same thumbnail file
                // length, matching the flags below that mark it neither compressed nor encrypted.
                eleItemSize.InnerText = new FileInfo(sSource).Length.ToString();
                eleOptions.AppendChild(eleItemSize);


                //  UncompressedSize
                XmlElement eleUncompressedSize = xmldDocument.CreateElement("UncompressedSize");
                eleUncompressedSize.InnerText = new FileInfo(sSource).Length.ToString();
                eleOptions.AppendChild(eleUncompressedSize);


                //  CompressedSize
                XmlElement eleCompressedSize = xmldDocument.CreateElement("CompressedSize");
                eleCompressedSize.InnerText = new FileInfo(sSource).Length.ToString();
                eleOptions.AppendChild(eleCompressedSize);


                //  File Flags
                XmlElement eleFlags = xmldDocument.CreateElement("Flags");
                // Only the small-thumbnail or large-thumbnail bit is set, chosen by bSmallThumb,
                // and the Flags value is written as text.
                Dalvonia.BackupManager.FileFlags flags = new Dalvonia.BackupManager.FileFlags();
                flags.IsCompressed = flags.IsEncrypted = false;
                flags.IsHybrid = false;
                flags.IsSmallThumb = bSmallThumb;
                flags.IsLargeThumb = !bSmallThumb;
                eleFlags.InnerText = flags.Flags.ToString();
                eleOptions.AppendChild(eleFlags);
                CoreStaticMembers.ologger.LogToFile(String.Format("Flags for file: {0} = {1}", sSource, eleFlags.InnerText));


                //  File hash
                XmlElement eleHash = xmldDocument.CreateElement("FileHash");
                eleHash.InnerText = sFileHash;
                eleOptions.AppendChild(eleHash);

                //  if it's small image we want to add the exif data
                if (bSmallThumb == true)
                {
                    #region ADD EXIF DATA TO AVOID ADDITIONAL OPENING OF THE MAIN FILE
                    // EXIF is added only for the small thumbnail. It is read from the original
                    // image or, for RAW files, from the extracted file at sRAWThumbPath, which
                    // must still exist at this point.
                    Bitmap myImage = null;
                    try
                    {
                        bool isRawImage = Settings.GetInstance().lstRWAImagesExtensions.Contains(Path.GetExtension(_sOriginalImagePath).ToLower());
                        if (!isRawImage)
                        {
                            myImage = new Bitmap(_sOriginalImagePath);
                        }
                        else
                        {
                            myImage = new Bitmap(sRAWThumbPath);
                        }
                        EXIFextractor exif = new EXIFextractor(ref myImage, "\n");
                        XmlElement eleExifData = xmldDocument.CreateElement("ExifData");

                        //  Date
                        XmlElement eleDate = xmldDocument.CreateElement("DateTaken");
                        // EXIF dates take the form YYYY:MM:DD hh:mm:ss. The first ten characters
                        // get dashes instead of colons, and the time part from the first space on
                        // is appended, giving YYYY-MM-DD hh:mm:ss for DateTime.Parse. The result
                        // is stored as a local-time file-time number.
                        if (exif["Date Time"] != null)
                        {
                            try
                            {
                                string sDateTime = exif["Date Time"].ToString().Trim();
                                // If there is no space, IndexOf returns -1 and Substring throws,
                                // so the date becomes empty, as any unparsable value does.
                                string sTime = sDateTime.Substring(sDateTime.IndexOf(" "), sDateTime.Length - sDateTime.IndexOf(" "));
                                string sDate = sDateTime.Substring(0, 10);
                                sDate = sDate.Replace(":", "-");
                                sDateTime = sDate + sTime;
                                DateTime eDate = DateTime.Parse(sDateTime);
                                eleDate.InnerText = eDate.ToFileTime().ToString();
                            }
                            catch (System.Exception ex)
                            {
                                eleDate.InnerText = String.Empty;
                            }
                        }
                        else
                        {
                            eleDate.InnerText = String.Empty;
                        }
                        eleExifData.AppendChild(eleDate);

                        //GPS Data
                        XmlElement eleGPSData = xmldDocument.CreateElement("GPSData");
                        // EXIF strings can carry NUL padding and the extractor's newline
                        // separator; both are stripped from each value, and a missing tag gives an
                        // empty element.
                        eleGPSData.InnerText = exif["Gps IFD"] == null ? String.Empty : exif["Gps IFD"].ToString().Trim(new char[] { '\0' }).Replace("\n", "");
                        eleExifData.AppendChild(eleGPSData);

                        //Camera Type
                        XmlElement eleCameraModel = xmldDocument.CreateElement("CameraType");

                        eleCameraModel.InnerText = exif["Equip Model"] == null ? String.Empty : exif["Equip Model"].ToString().Trim(new char[] { '\0' }).Replace("\n", "");

                        eleExifData.AppendChild(eleCameraModel);

                        //Image Description
                        XmlElement eleImageDescription = xmldDocument.CreateElement("ImageDescription");

                        eleImageDescription.InnerText = exif["Image Description"] == null ? String.Empty : exif["Image Description"].ToString().Trim(new char[] { '\0' }).Replace("\n", "");

                        eleExifData.AppendChild(eleImageDescription);

                        //Image Title
                        XmlElement eleImageTitle = xmldDocument.CreateElement("ImageTitle");
                        eleImageTitle.InnerText = exif["Image Title"] == null ? String.Empty : exif["Image Title"].ToString().Trim(new char[] { '\0' }).Replace("\n", "");
                        eleExifData.AppendChild(eleImageTitle);

                        //Orientation
                        XmlElement eleOrientation = xmldDocument.CreateElement("Orientation");
                        // Orientation is only NUL-trimmed, without the newline removal the other
                        // tags get.
                        eleOrientation.InnerText = exif["Orientation"] == null ? String.Empty : exif["Orientation"].ToString().Trim(new char[] { '\0' });
                        eleExifData.AppendChild(eleOrientation);

                        // ExifData is attached only after every tag above has been read; any
                        // exception drops the whole element, while the rest of the GSXML is still
                        // saved.
                        eleOptions.AppendChild(eleExifData);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON --- failed to gget exif data for image : " + sDestination + "  Ex Message : " + ex.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
                    }
                    finally
                    {
                        if (myImage != null)
                        {
                            myImage.Dispose();
                        }
                    }
                    #endregion
                }

                //  Callback Path
                XmlElement eleCallbackPath = xmldDocument.CreateElement("CallbackPath");
                // Both CallbackPath and the saved file name extend the thumbnail path, for example
                // <hash>.jpg.Sgsthumb.gsxml.
                eleCallbackPath.InnerText = sSource + "_CallbackPath";
                eleOptions.AppendChild(eleCallbackPath);
                //  Save GSXml
                Settings.SaveXml(xmldDocument, sSource + ".gsxml");

                CoreStaticMembers.ologger.LogToFile("END oGenerateThumbnailGSXML FUNCITON", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
            }
            catch (Exception ex)
            {
                // Any failure here, such as a missing thumbnail file during the size lookups,
                // means no GSXML is saved, yet the caller still returns the hash.
                CoreStaticMembers.ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON ex message ::: " + ex.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
            }
        }
    }
}
