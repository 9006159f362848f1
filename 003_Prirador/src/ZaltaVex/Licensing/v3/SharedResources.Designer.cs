namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class SharedResources {
        private static System.Drawing.Image image01;

        private static System.Drawing.Image image02;

        private static System.Drawing.Image image03;

        private static System.Drawing.Image image04;

        private static System.Drawing.Image image05;

        private static System.Drawing.Image image06;

        private static System.Drawing.Image image07;

        private static System.Drawing.Image image08;

        private static System.Drawing.Image image09;

        private static System.Drawing.Image image10;

        private static System.Drawing.Image image11;

        private static System.Drawing.Image image12;

        private static System.Drawing.Image image13;

        private static System.Drawing.Icon formIcon;

        private static System.Drawing.Image image14;

        private static System.Drawing.Image image15;

        internal static readonly byte[] image01Data = null;

        internal static readonly byte[] image02Data = null;

        internal static readonly byte[] image03Data = null;

        internal static readonly byte[] image04Data = null;

        internal static readonly byte[] image05Data = null;

        internal static readonly byte[] image06Data = null;

        internal static readonly byte[] image07Data = null;

        internal static readonly byte[] image08Data = null;

        internal static readonly byte[] image09Data = null;

        internal static readonly byte[] image10Data = null;

        internal static readonly byte[] image11Data = null;

        internal static readonly byte[] image12Data = null;

        internal static readonly byte[] image13Data = null;

        internal static readonly byte[] formIconData = null;

        internal static readonly byte[] image14Data = null;

        internal static readonly byte[] image15Data = null;

        private SharedResources() {
        }

        public static System.Drawing.Image Image01 {
            get {

                if ((image01 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image01Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image01 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image01;
            }

        }

        public static System.Drawing.Image Image02 {
            get {

                if ((image02 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image02Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image02 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image02;
            }

        }

        public static System.Drawing.Image Image03 {
            get {

                if ((image03 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image03Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image03 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image03;
            }

        }

        public static System.Drawing.Image Image04 {
            get {

                if ((image04 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image04Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image04 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image04;
            }

        }

        public static System.Drawing.Image Image05 {
            get {

                if ((image05 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image05Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image05 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image05;
            }

        }

        public static System.Drawing.Image Image06 {
            get {

                if ((image06 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image06Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image06 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image06;
            }

        }

        public static System.Drawing.Image Image07 {
            get {

                if ((image07 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image07Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image07 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image07;
            }

        }

        public static System.Drawing.Image Image08 {
            get {

                if ((image08 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image08Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image08 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image08;
            }

        }

        public static System.Drawing.Image Image09 {
            get {

                if ((image09 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image09Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image09 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image09;
            }

        }

        public static System.Drawing.Image Image10 {
            get {

                if ((image10 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image10Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image10;
            }

        }

        public static System.Drawing.Image Image11 {
            get {

                if ((image11 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image11Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image11;
            }

        }

        public static System.Drawing.Image Image12 {
            get {

                if ((image12 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image12Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image12;
            }

        }

        public static System.Drawing.Image Image13 {
            get {

                if ((image13 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image13Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();

                        }
                    }
                }
                return image13;
            }

        }

        public static System.Drawing.Icon FormIcon {
            get {

                if ((formIcon == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(formIconData);
                        formIcon = new System.Drawing.Icon(stream);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return formIcon;
            }

        }

        public static System.Drawing.Image Image14 {
            get {

                if ((image14 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image14Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image14 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image14;
            }

        }

        public static System.Drawing.Image Image15 {
            get {
                if ((image15 == null)) {
                    System.IO.MemoryStream stream = null;
                    try {
                        stream = new System.IO.MemoryStream(image15Data);
                        System.Drawing.Image image = null;

                        image = System.Drawing.Image.FromStream(stream);
                        image15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                    finally {
                        if ((stream != null)) {
                            ((System.IDisposable)(stream)).Dispose();
                        }
                    }
                }
                return image15;
            }

        }
    }
}
