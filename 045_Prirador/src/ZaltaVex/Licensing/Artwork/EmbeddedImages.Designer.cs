namespace ZaltaVex.Licensing.Artwork {
    
    
    internal sealed partial class EmbeddedImages {
        
        private static System.Drawing.Image cachedImage1;
        
        private static System.Drawing.Image cachedImage2;
        
        private static System.Drawing.Image cachedImage3;
        
        private static System.Drawing.Image cachedImage4;
        
        private static System.Drawing.Image cachedImage5;
        
        private static System.Drawing.Image cachedImage6;
        
        private static System.Drawing.Image cachedImage7;
        
        private static System.Drawing.Image cachedImage8;
        
        private static System.Drawing.Image cachedImage9;
        
        private static System.Drawing.Image cachedImage10;
        
        private static System.Drawing.Image cachedImage11;
        
        private static System.Drawing.Image cachedImage12;
        
        private static System.Drawing.Image cachedImage13;
        
        private static System.Drawing.Icon cachedIcon;
        
        private static System.Drawing.Image cachedImage14;
        
        private static System.Drawing.Image cachedImage15;
        
        internal static readonly byte[] ImageData1;

        internal static readonly byte[] ImageData2;

        internal static readonly byte[] ImageData3;

        internal static readonly byte[] ImageData4;

        internal static readonly byte[] ImageData5;

        internal static readonly byte[] ImageData6;

        internal static readonly byte[] ImageData7;

        internal static readonly byte[] ImageData8;

        internal static readonly byte[] ImageData9;

        internal static readonly byte[] ImageData10;

        internal static readonly byte[] ImageData11;

        internal static readonly byte[] ImageData12;

        internal static readonly byte[] ImageData13;

        internal static readonly byte[] IconData;

        internal static readonly byte[] ImageData14;

        internal static readonly byte[] ImageData15;
        
        private EmbeddedImages() {
        }
        
        public static System.Drawing.Image EmbeddedImage1 {
            get {
                if ((cachedImage1 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData1)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage1 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage1;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage2 {
            get {
                if ((cachedImage2 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData2)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage2 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage2;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage3 {
            get {
                if ((cachedImage3 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData3)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage3 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage3;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage4 {
            get {
                if ((cachedImage4 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData4)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage4 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage4;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage5 {
            get {
                if ((cachedImage5 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData5)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage5 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage5;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage6 {
            get {
                if ((cachedImage6 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData6)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage6 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage6;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage7 {
            get {
                if ((cachedImage7 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData7)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage7 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage7;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage8 {
            get {
                if ((cachedImage8 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData8)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage8 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage8;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage9 {
            get {
                if ((cachedImage9 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData9)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage9 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage9;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage10 {
            get {
                if ((cachedImage10 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData10)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage10 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage10;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage11 {
            get {
                if ((cachedImage11 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData11)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage11 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage11;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage12 {
            get {
                if ((cachedImage12 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData12)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage12 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage12;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage13 {
            get {
                if ((cachedImage13 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData13)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage13 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage13;
            }
        }
        
        public static System.Drawing.Icon EmbeddedIcon {
            get {
                if ((cachedIcon == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(IconData)) {
                        cachedIcon = new System.Drawing.Icon(ms);
                    }
                }
                return cachedIcon;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage14 {
            get {
                if ((cachedImage14 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData14)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage14 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage14;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage15 {
            get {
                if ((cachedImage15 == null)) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageData15)) {
                        System.Drawing.Image bmp = System.Drawing.Image.FromStream(ms);
                        cachedImage15 = new System.Drawing.Bitmap(bmp, bmp.Size);
                    }
                }
                return cachedImage15;
            }
        }
    }
}
