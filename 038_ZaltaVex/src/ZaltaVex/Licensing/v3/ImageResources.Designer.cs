namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class ImageResources {
        
        private static System.Drawing.Image cachedImage01;
        
        private static System.Drawing.Image cachedImage02;
        
        private static System.Drawing.Image cachedImage03;
        
        private static System.Drawing.Image cachedImage04;
        
        private static System.Drawing.Image cachedImage05;
        
        private static System.Drawing.Image cachedImage06;
        
        private static System.Drawing.Image cachedImage07;
        
        private static System.Drawing.Image cachedImage08;
        
        private static System.Drawing.Image cachedImage09;
        
        private static System.Drawing.Image cachedImage10;
        
        private static System.Drawing.Image cachedImage11;
        
        private static System.Drawing.Image cachedImage12;
        
        private static System.Drawing.Image cachedImage13;
        
        private static System.Drawing.Icon cachedAppIcon;
        
        private static System.Drawing.Image cachedImage14;
        
        private static System.Drawing.Image cachedImage15;

        internal static readonly byte[] imageData01;

        internal static readonly byte[] imageData02;

        internal static readonly byte[] imageData03;

        internal static readonly byte[] imageData04;

        internal static readonly byte[] imageData05;

        internal static readonly byte[] imageData06;

        internal static readonly byte[] imageData07;

        internal static readonly byte[] imageData08;

        internal static readonly byte[] imageData09;

        internal static readonly byte[] imageData10;

        internal static readonly byte[] imageData11;

        internal static readonly byte[] imageData12;

        internal static readonly byte[] imageData13;

        internal static readonly byte[] iconData;

        internal static readonly byte[] imageData14;

        internal static readonly byte[] imageData15;
        
        private ImageResources() {
        }

        public static System.Drawing.Image Image01 {
            get {
                if ((cachedImage01 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData01)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage01 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage01;
            }
        }

        public static System.Drawing.Image Image02 {
            get {
                if ((cachedImage02 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData02)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage02 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage02;
            }
        }

        public static System.Drawing.Image Image03 {
            get {
                if ((cachedImage03 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData03)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage03 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage03;
            }
        }

        public static System.Drawing.Image Image04 {
            get {
                if ((cachedImage04 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData04)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage04 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage04;
            }
        }

        public static System.Drawing.Image Image05 {
            get {
                if ((cachedImage05 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData05)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage05 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage05;
            }
        }

        public static System.Drawing.Image Image06 {
            get {
                if ((cachedImage06 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData06)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage06 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage06;
            }
        }

        public static System.Drawing.Image Image07 {
            get {
                if ((cachedImage07 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData07)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage07 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage07;
            }
        }
        
        public static System.Drawing.Image Image08 {
            get {
                if ((cachedImage08 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData08)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage08 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage08;
            }
        }

        public static System.Drawing.Image Image09 {
            get {
                if ((cachedImage09 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData09)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage09 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage09;
            }
        }

        public static System.Drawing.Image Image10 {
            get {
                if ((cachedImage10 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData10)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage10;
            }
        }
        
        public static System.Drawing.Image Image11 {
            get {
                if ((cachedImage11 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData11)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage11;
            }
        }

        public static System.Drawing.Image Image12 {
            get {
                if ((cachedImage12 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData12)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage12;
            }
        }

        public static System.Drawing.Image Image13 {
            get {
                if ((cachedImage13 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData13)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage13;
            }
        }

        public static System.Drawing.Icon AppIcon {
            get {
                if ((cachedAppIcon == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(iconData)) {
                        cachedAppIcon = new System.Drawing.Icon(stream);
                    }
                }
                return cachedAppIcon;
            }
        }

        public static System.Drawing.Image Image14 {
            get {
                if ((cachedImage14 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData14)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage14 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage14;
            }
        }

        public static System.Drawing.Image Image15 {
            get {
                if ((cachedImage15 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageData15)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage15;
            }
        }
    }
}
