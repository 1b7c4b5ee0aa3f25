// Stand-in for SkiaSharp.Extended.Svg: reads an SVG's size (width/height/viewBox) and gives an empty picture of
// that size; the drawing itself is not rendered.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;

namespace SkiaSharp.Extended.Svg
{
    public class SKSvg
    {
        public SKRect ViewBox { get; private set; }

        public SKPicture Picture { get; private set; }

        public SKPicture Load(Stream stream)
        {
            XElement aRoot = XDocument.Load(stream).Root;
            float fWidth = ReadLength(aRoot?.Attribute("width")?.Value);
            float fHeight = ReadLength(aRoot?.Attribute("height")?.Value);
            float[] aBox = (aRoot?.Attribute("viewBox")?.Value ?? "")
                .Split(new[] { ' ', ',', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(ReadLength).ToArray();

            if (aBox.Length == 4)
            {
                ViewBox = SKRect.Create(aBox[0], aBox[1], aBox[2], aBox[3]);
            }
            else
            {
                ViewBox = SKRect.Create(0, 0, fWidth, fHeight);
            }
            SKRect aCanvas = SKRect.Create(0, 0, fWidth > 0 ? fWidth : ViewBox.Width, fHeight > 0 ? fHeight : ViewBox.Height);

            using (SKPictureRecorder aRecorder = new SKPictureRecorder())
            {
                aRecorder.BeginRecording(aCanvas);
                // Ending the recording right after beginning it gives a picture with no drawing
                // commands, unlike the real SKSvg, which draws the parsed elements.
                Picture = aRecorder.EndRecording();
            }
            return Picture;
        }

        // "100", "100px", "12.5pt" -> the number (units other than px are not converted)
        private static float ReadLength(string sValue)
        {
            if (string.IsNullOrWhiteSpace(sValue))
            {
                return 0;
            }
            string sNumber = new string(sValue.Trim().TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-' || c == '+').ToArray());
            return float.TryParse(sNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0;
        }
    }
}
