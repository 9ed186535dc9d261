/*
 * Renders text as a barcode image through BarcodeSrc.BarcodeLib and returns it as PNG bytes. The
 * short overload adds the label and centers the barcode.
 */
using System;
using System.Linq;

namespace Utils
{
    public class Barcode
    {
        public static byte[] BarcodeGenerate(string data, int imageWidth, int imageHeight)
        {

            return BarcodeGenerate(data, imageWidth, imageHeight, true, BarcodeSrc.AlignmentPositions.CENTER);
        }
        public static byte[] BarcodeGenerate(string data, int imageWidth, int imageHeight, bool includeLabel, BarcodeSrc.AlignmentPositions alignment)
        {
            System.Drawing.Image image = null;
            try
            {

                BarcodeSrc.BarcodeLib bcr = new BarcodeSrc.BarcodeLib();
                bcr.IncludeLabel = includeLabel;
                bcr.Alignment = alignment;
                // The input is trimmed first. Any exception during encoding or saving makes the
                // method return null. The image is disposed in every case.
                image = bcr.Encode(data.Trim(), imageWidth, imageHeight);
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
            catch { }
            finally
            {
                if (image != null)
                    image.Dispose();
            }
            return null;
        }
    }
}
