// Stand-in for the outside barcode library BarcodeSrc (not served by any registry): only the members
// that Utils.Barcode calls. The Code 128 encoding is handed to ZXing.Net; this file draws the label.
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace BarcodeSrc
{
    public enum AlignmentPositions
    {
        CENTER,
        LEFT,
        RIGHT
    }

    public class BarcodeLib
    {
        public bool IncludeLabel { get; set; }

        public AlignmentPositions Alignment { get; set; } = AlignmentPositions.CENTER;

        public Image Encode(string data, int width, int height)
        {
            var labelHeight = IncludeLabel ? height / 4 : 0;
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = width, Height = height - labelHeight, PureBarcode = true, Margin = 0 }
            };
            var bars = writer.Write(data);
            var image = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(image))
            using (bars)
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(bars, (width - bars.Width) / 2, 0, bars.Width, height - labelHeight);
                if (IncludeLabel)
                    using (var font = new Font(FontFamily.GenericSansSerif, labelHeight * 0.6f, GraphicsUnit.Pixel))
                    using (var format = new StringFormat())
                    {
                        format.Alignment = Alignment == AlignmentPositions.LEFT ? StringAlignment.Near
                            : Alignment == AlignmentPositions.RIGHT ? StringAlignment.Far : StringAlignment.Center;
                        graphics.DrawString(data, font, Brushes.Black, new RectangleF(0, height - labelHeight, width, labelHeight), format);
                    }
            }
            return image;
        }
    }
}
