using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BririRo
{
    /// <summary>
    /// Makes the JPEG thumbnails of images that go up with them.
    /// </summary>
    public class ThumbnailsGenerator
    {
        /// <summary>
        /// Writes sThumbPath: the image turned upright by its EXIF orientation (1-8, or null),
        /// scaled to fit nWidth x nHeight, at JPEG quality lQuality.
        /// </summary>
        public void vGenerateThumbnail(string sImagePath, string sThumbPath, int nHeight, int nWidth, long lQuality, object oOrientation)
        {
            using (Bitmap oSource = new Bitmap(sImagePath))
            {
                int nOrientation;
                if (oOrientation != null && int.TryParse(oOrientation.ToString().Trim('\0', ' '), out nOrientation))
                {
                    RotateFlipType[] arrTurns = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone,
                        RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
                    if (nOrientation > 0 && nOrientation < arrTurns.Length)
                    {
                        oSource.RotateFlip(arrTurns[nOrientation]);
                    }
                }
                double dScale = Math.Min(1.0, Math.Min((double)nWidth / oSource.Width, (double)nHeight / oSource.Height));
                int nThumbWidth = Math.Max(1, (int)(oSource.Width * dScale));
                int nThumbHeight = Math.Max(1, (int)(oSource.Height * dScale));
                using (Bitmap oThumb = new Bitmap(nThumbWidth, nThumbHeight))
                {
                    using (Graphics oGraphics = Graphics.FromImage(oThumb))
                    {
                        oGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        oGraphics.DrawImage(oSource, 0, 0, nThumbWidth, nThumbHeight);
                    }
                    ImageCodecInfo oJpeg = null;
                    foreach (ImageCodecInfo oCodec in ImageCodecInfo.GetImageEncoders())
                    {
                        if (oCodec.FormatID == ImageFormat.Jpeg.Guid)
                        {
                            oJpeg = oCodec;
                        }
                    }
                    EncoderParameters oParameters = new EncoderParameters(1);
                    oParameters.Param[0] = new EncoderParameter(Encoder.Quality, lQuality);
                    oThumb.Save(sThumbPath, oJpeg, oParameters);
                }
            }
        }
    }
}
