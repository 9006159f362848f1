/*
 * Holds a GDI+ bitmap and a Graphics object that draws on it, plus public pens, brushes, a path
 * and a font that callers create and assign, and frees all of them in one Dispose call. The
 * constructor creates only the bitmap and its Graphics; the other disposable fields start null and
 * are skipped at disposal unless set from outside.
 */
using System;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Web.Configuration;

namespace Prirador.SharePoint.PivotView
{
    public class ImgResource : IDisposable
    {
        public Bitmap objBitmap = null;
        public Graphics objGraphics = null;
        /// <summary>
        /// The Color fields are value types, so Dispose does not touch them.
        /// </summary>
        public Color pivotViewerBgColor;
        public Color borderColor;
        public Pen OutlinePen = null;
        public Color bgColor;
        public Brush bgBrush = null;
        public GraphicsPath ShapePath = null;
        public TextureBrush PatternBrush = null;
        public SolidBrush textBrush = null;
        public Font font1 = null;
        public SolidBrush imgBgBrush = null;

        public ImgResource(int imageMaxWidth, int imageMaxHeight, PixelFormat pixelFormat)
        {
            this.objBitmap = new Bitmap(imageMaxWidth, imageMaxHeight, pixelFormat);
            // The Graphics renders into objBitmap, so it depends on the bitmap staying alive.
            this.objGraphics = Graphics.FromImage(objBitmap);
        }

        public void Dispose()
        {
            // The Graphics is released before the bitmap it draws on. Each field is nulled after
            // disposal, so a second Dispose call skips it.
            if (objGraphics != null)
            {
                objGraphics.Dispose();
                objGraphics = null;
            }
            if (objBitmap != null)
            {
                objBitmap.Dispose();
                objBitmap = null;
            }
            if (OutlinePen != null)
            {
                OutlinePen.Dispose();
                OutlinePen = null;
            }
            if (bgBrush != null)
            {
                bgBrush.Dispose();
                bgBrush = null;
            }
            if (ShapePath != null)
            {
                ShapePath.Dispose();
                ShapePath = null;
            }
            if (PatternBrush != null)
            {
                PatternBrush.Dispose();
                PatternBrush = null;
            }
            if (textBrush != null)
            {
                textBrush.Dispose();
                textBrush = null;
            }
            if (font1 != null)
            {
                font1.Dispose();
                font1 = null;
            }
            if (imgBgBrush != null)
            {
                imgBgBrush.Dispose();
                imgBgBrush = null;
            }
        }
    }
}
