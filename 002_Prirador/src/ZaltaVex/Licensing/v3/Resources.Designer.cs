namespace ZaltaVex.Licensing.v3 {

    internal sealed partial class ษ {
        
        private static global::System.Drawing.Image image01;
        
        private static global::System.Drawing.Image image02;
        
        private static global::System.Drawing.Image image03;
        
        private static global::System.Drawing.Image image04;
        
        private static global::System.Drawing.Image image05;
        
        private static global::System.Drawing.Image image06;
        
        private static global::System.Drawing.Image image07;
        
        private static global::System.Drawing.Image image08;
        
        private static global::System.Drawing.Image image09;
        
        private static global::System.Drawing.Image image10;
        
        private static global::System.Drawing.Image image11;
        
        private static global::System.Drawing.Image image12;
        
        private static global::System.Drawing.Image image13;
        
        private static global::System.Drawing.Icon icon01;
        
        private static global::System.Drawing.Image image14;
        
        private static global::System.Drawing.Image image15;
        
        internal static readonly byte[] ImageData01;
        
        internal static readonly byte[] ImageData02;
        
        internal static readonly byte[] ImageData03;
        
        internal static readonly byte[] ImageData04;
        
        internal static readonly byte[] ImageData05;
        
        internal static readonly byte[] ImageData06;
        
        internal static readonly byte[] ImageData07;
        
        internal static readonly byte[] ImageData08;
        
        internal static readonly byte[] ImageData09;
        
        internal static readonly byte[] ImageData10;
        
        internal static readonly byte[] ImageData11;
        
        internal static readonly byte[] ImageData12;
        
        internal static readonly byte[] ImageData13;
        
        internal static readonly byte[] IconData01;
        
        internal static readonly byte[] ImageData14;
        
        internal static readonly byte[] ImageData15;
        
        private ษ() {
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image01 {
            get {
                if ((image01 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData01)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image01 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image01;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image02 {
            get {
                if ((image02 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData02)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image02 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image02;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image03 {
            get {
                if ((image03 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData03)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image03 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image03;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image04 {
            get {
                if ((image04 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData04)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image04 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image04;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image05 {
            get {
                if ((image05 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData05)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image05 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image05;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image06 {
            get {
                if ((image06 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData06)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image06 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image06;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image07 {
            get {
                if ((image07 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData07)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image07 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image07;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image08 {
            get {
                if ((image08 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData08)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image08 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image08;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image09 {
            get {
                if ((image09 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData09)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image09 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image09;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image10 {
            get {
                if ((image10 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData10)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image10 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image10;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image11 {
            get {
                if ((image11 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData11)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image11 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image11;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image12 {
            get {
                if ((image12 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData12)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image12 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image12;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image13 {
            get {
                if ((image13 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData13)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image13 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image13;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Icon Icon01 {
            get {
                if ((icon01 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(IconData01)) {
                        icon01 = new global::System.Drawing.Icon(m);
                    }
                }
                return icon01;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image14 {
            get {
                if ((image14 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData14)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image14 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image14;
            }
        }
        
        /// <summary>
        ///   Returns the cached instance used by this class.
        /// </summary>
        public static global::System.Drawing.Image Image15 {
            get {
                if ((image15 == null)) {
                    using (global::System.IO.MemoryStream m = new global::System.IO.MemoryStream(ImageData15)) {
                        global::System.Drawing.Image i = global::System.Drawing.Image.FromStream(m);
                        image15 = new global::System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return image15;
            }
        }
    }
}
