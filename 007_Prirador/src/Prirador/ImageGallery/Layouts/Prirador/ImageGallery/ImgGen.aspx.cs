/*
 * Serves a resized PNG of a file stored in the current SharePoint web. The query values drive it:
 * imgurl names the file, w and h give the output size, and stretch picks fill, fit or clip.
 * Page_Load reads the file bytes and decodes them into a Bitmap. If the size already matches, it
 * writes the original bytes; otherwise it draws onto a new 32-bit canvas and encodes that as PNG.
 * The response is marked publicly cacheable with no expiry. Any exception other than the abort
 * raised by Response.End redirects to a warning image.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.IO;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using Microsoft.SharePoint;

namespace Prirador.ImageGallery.Layouts.Prirador.ImageGallery
{
    public class ImgGen : System.Web.UI.Page
    {
        /// <summary>
        /// Redirect target used when anything in Page_Load throws.
        /// </summary>
        readonly string imgUnavailable = "/_layouts/15/images/Prirador.ImageGallery/attention.gif";

        #region Properties
            
        private string imgUrl { get { return Request["imgurl"]; } }

        /// <summary>
        /// Parsed on every access, so a missing or non-numeric w throws inside Page_Load's try and
        /// ends in the warning-image redirect.
        /// </summary>
        private int width { get { return int.Parse(Request["w"]); } }

        private int height { get { return int.Parse(Request["h"]); } }

        /// <summary>
        /// Empty when stretch is absent, which the switch treats as clip; lower-casing makes FIT
        /// and Fit match too.
        /// </summary>
        private String stretchMode { get { return (Request["stretch"] ?? String.Empty).ToLower(); } }

        #endregion

        #region Method

        /// <summary>
        /// Favours speed over quality: the low interpolation and high-speed smoothing, pixel offset
        /// and compositing settings apply to every draw on this Graphics.
        /// </summary>
        private static void ConfigureGraphicsForSpeed(Graphics g)
        {
            g.InterpolationMode = InterpolationMode.Low;
            g.SmoothingMode = SmoothingMode.HighSpeed;
            g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            g.CompositingQuality = CompositingQuality.HighSpeed;

        }


        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                Response.Clear();
                Response.ContentType = "image/png";

                //Get cache key
                string cachekey = Request.Url.PathAndQuery.GetHashCode().ToString("X");

                //check cache
                byte[] srcData;
                // On a hit, the stored bytes are written and Response.End stops the page. End
                // raises ThreadAbortException, which the first catch below rethrows.
                if (searchCache(cachekey, out srcData))
                {
                    Response.BinaryWrite(srcData);
                    Response.End();
                    return;
                }

                //If cache is not available, load picture from the web
                byte[] byteData = null;

                
                if (!string.IsNullOrEmpty(imgUrl))
                {
                    // The imgurl value is resolved by the current web, and OpenBinary reads the
                    // whole file into memory.
                    SPFile imgFile = SPContext.Current.Web.GetFile(imgUrl);
                    byteData = imgFile.OpenBinary();
                }

                // Without imgurl there are no bytes, so nothing is drawn; only the cache headers
                // and End follow.
                if (byteData != null)
                {
                    //load original image
                    Image img = null;
                    using (MemoryStream ms = new MemoryStream(byteData))
                    {
                        try
                        {
                            // Copying into a new Bitmap lets the MemoryStream be disposed
                            // afterwards; a GDI+ image loaded from a stream needs that stream to
                            // stay open.
                            using (Image loaded = Image.FromStream(ms))
                                img = new Bitmap(loaded);
                        }
                        catch
                        { }
                    }

                    // On an exact size match, the source bytes are written unchanged, in whatever
                    // format the file is stored.
                    if (img.Height == height && img.Width == width)
                    {
                        //No resize is need, just output.
                        Response.OutputStream.Write(byteData, 0, byteData.Length);
                    }
                    else
                    {
                        //Do resize
                        using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                        {
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                ConfigureGraphicsForSpeed(g);

                                // fill stretches the whole source to w×h and ignores the aspect
                                // ratio. fit scales uniformly through FitInto and leaves the rest
                                // of the new ARGB canvas transparent. clip, and any other value,
                                // draws at the original size from the top-left corner and crops
                                // whatever exceeds the canvas.
                                switch (stretchMode)
                                {
                                    case "fill":
                                        g.DrawImage(img, new Rectangle(0, 0, width, height), new Rectangle(0, 0, img.Size.Width, img.Size.Height), GraphicsUnit.Pixel); break;
                                    case "fit":
                                        g.DrawImage(img, FitInto(img.Size)); break;
                                    case "clip":
                                    default:
                                        g.DrawImageUnscaledAndClipped(img, new Rectangle(0, 0, width, height)); break;
                                }
                                ImageCodecInfo[] encoders
                                     = ImageCodecInfo.GetImageEncoders();

                                EncoderParameters encoderParameters
                                     = new EncoderParameters(1);
                                encoderParameters.Param[0]
                                     = new EncoderParameter(Encoder.Quality, 100L);

                                using (MemoryStream ms = new MemoryStream())
                                {
                                    // The image is encoded into a buffer first because the PNG
                                    // encoder needs a seekable stream, and the response output
                                    // stream is not seekable.
                                    bmp.Save(ms, ImageFormat.Png);

                                    ms.WriteTo(Response.OutputStream);
                                }
                            }
                        }

                    }
                }

                // Browsers and proxies may keep the result with no expiry, so a changed source
                // file only shows under a different query URL.
                Response.Cache.SetExpires(DateTime.MaxValue);
                Response.Cache.SetValidUntilExpires(true);
                Response.Cache.SetCacheability(HttpCacheability.Public);

                // End raises ThreadAbortException; the first catch rethrows it so that a normal
                // finish is not turned into the warning-image redirect.
                Response.End();

            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                // Passing false skips Response.End, so the return lets the page finish with the
                // redirect headers.
                Response.Redirect(imgUnavailable, false);
                return;
            }
        }


        //search cache
        bool searchCache(string cachekey, out byte[] data)
        {
            data = null;
            return false;
        }


        /// <summary>
        /// Returns the largest rectangle with the source's aspect ratio that fits inside w×h,
        /// centred along the axis with spare room. Example: a 200×100 source into 64×64 gives ir=2
        /// &gt; tr=1, so h=32 and the result is (0,16,64,32). A 100×200 source gives w=32 and
        /// (16,0,32,64).
        /// </summary>
        Rectangle FitInto(Size im)
        {
            double iw = im.Width;
            double ih = im.Height;
            double ir = iw / ih;

            double tr = (double)width / (double)height;


            if (ir <= tr)
            {
                double w = height * ir;
                // The cast applies to the gap before halving, and integer division then rounds an
                // odd offset down.
                return new Rectangle((int)(width - w) / 2, 0, (int)w, height);
            }
            else
            {
                double h = width / ir;
                return new Rectangle(0, (int)(height - h) / 2, width, (int)h);
            }

        }

        #endregion
    }
}
