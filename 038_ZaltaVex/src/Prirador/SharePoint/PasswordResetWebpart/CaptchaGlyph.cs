namespace Prirador.SharePoint.PasswordResetWebpart
{
    using System;
    using System.Drawing;

    /// <summary>
    /// One captcha character, written from GetCaptcha (defined nowhere): the character, a random font and size,
    /// the bitmap it measures, and the space added after it.
    /// </summary>
    public class CaptchaGlyph
    {
        private static readonly string[] Fonts = { "Arial", "Verdana", "Times New Roman", "Courier New" };

        public CaptchaGlyph(char ch)
        {
            var random = new Random(Guid.NewGuid().GetHashCode());
            CharData = ch;
            Charfont = new Font(Fonts[random.Next(Fonts.Length)], 14 + random.Next(6), random.Next(2) == 0 ? FontStyle.Bold : FontStyle.Italic);
            using (var measure = Graphics.FromImage(new Bitmap(1, 1)))
            {
                var size = measure.MeasureString(ch.ToString(), Charfont);
                CharBitmap = new Bitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
            }
        }

        public char CharData { get; private set; }
        public Font Charfont { get; private set; }
        public Bitmap CharBitmap { get; private set; }
        public int Addedspace { get; set; }
    }
}
