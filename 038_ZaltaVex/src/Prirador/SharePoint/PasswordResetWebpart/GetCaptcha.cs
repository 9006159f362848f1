/*
 * Serves a JPEG captcha image. The CaptchaText query value is base64-decoded and decrypted back to
 * text, and each character becomes a glyph whose bitmap is used to size the canvas. The characters
 * are then drawn left to right in navy over a lavender fill that is covered by a stretched noise
 * image. IsReusable is false, so each request gets its own handler instance.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Drawing.Drawing2D;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.PasswordResetWebpart
{
    public class GetCaptcha : IHttpHandler
    {
            public bool IsReusable
            {
                get { return false; }
            }

            public void ProcessRequest(HttpContext context)
            {
                context.Response.ContentType = "image/jpeg";
                string CaptchaText;
                string temp =  context.Request.QueryString["CaptchaText"];

                CaptchaText = CaptchaCrypto.DecryptToString(Convert.FromBase64String(temp));

                if (CaptchaText != null)
                {
                    var randomcharlist = new List<CaptchaGlyph>();
                    int totalwidth = 0, maxheight = 0;
                    // This first pass only measures. The canvas width is the sum of the glyph
                    // widths plus a random gap of 1 to 5 pixels after each glyph, and the height
                    // is that of the tallest glyph.
                    foreach (char ch in CaptchaText)
                    {
                        var captchachar = new CaptchaGlyph(ch);
                        randomcharlist.Add(captchachar);
                        var randomspace = new Random().Next(5) + 1;
                        captchachar.Addedspace = randomspace;
                        Thread.Sleep(1);
                        totalwidth += captchachar.CharBitmap.Width +randomspace;
                        if (maxheight < captchachar.CharBitmap.Height)
                            maxheight = captchachar.CharBitmap.Height;
                        Thread.Sleep(1);
                    }

                    // Adds 5 pixels of width for the left margin and 3 of height for the top
                    // offset used when drawing. For example, glyphs 20 and 18 wide with gaps 2 and
                    // 4 give 44 + 5 = 49 pixels.
                    var bitmap = new Bitmap(totalwidth + 5, maxheight + 3);
                    var graphics = Graphics.FromImage(bitmap);

                    graphics.FillRectangle(new SolidBrush(Color.Lavender), 0, 0, bitmap.Width, bitmap.Height);

                    // The noise is drawn after the lavender fill and before the text, so the
                    // characters stay on top. The noise image is stretched over the whole bitmap.
                    CreateNoiseBackground(ref bitmap);

                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                    graphics.SmoothingMode = SmoothingMode.HighQuality;

                    // The drawing pass starts at x = 5 and advances by the same glyph width plus
                    // gap that the measuring pass summed, so positions match the computed canvas
                    // width.
                    int totalWidth = 5;
                    foreach (CaptchaGlyph randomchar in randomcharlist)
                    {
                        graphics.DrawString(randomchar.CharData.ToString(), randomchar.Charfont, new SolidBrush(Color.Navy), totalWidth, 3);
                        totalWidth += randomchar.CharBitmap.Width + randomchar.Addedspace;
                    }
                    bitmap.Save(context.Response.OutputStream, ImageFormat.Jpeg);
                }
            }
            void CreateNoiseBackground(ref Bitmap bitmap)
            {
                // The noise image is loaded once and its response closed: responses left open hold the web's
                // connections, and the next request waits for one until it times out.
                WebRequest webRequest = WebRequest.Create(SPContext.Current.Web.Url + "/_layouts/15/images/Prirador.PasswordResetWebpart/captcha3.jpg");
                MemoryStream imageStream = new MemoryStream();
                using (WebResponse webResponse = webRequest.GetResponse())
                    webResponse.GetResponseStream().CopyTo(imageStream);
                Image Imagup = Image.FromStream(imageStream);
                for (int count = 0; count < 200; count++)
                {
                    Graphics graphics = Graphics.FromImage(bitmap);
                    graphics.DrawImage(Imagup, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                }
            }
    }
}
