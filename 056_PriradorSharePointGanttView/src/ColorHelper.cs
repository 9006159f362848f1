/*
 * Converts 24-bit sRGB integers to opaque WPF colors and derives lighter or darker shades by
 * round-tripping through an integer hue/luminosity/saturation model on a 0..240 scale. Each public
 * helper builds a fresh HlsColor from the input, moves its luminosity toward black or a highlight
 * level, and converts back to RGB with alpha forced to 0xff. CreateGradient combines Brighter and
 * Darker into a three-stop top-to-bottom brush. No state is shared between calls, so the helpers
 * can be called in any order.
 */
namespace Prirador.SharePoint.GanttView {
    using System;
    using System.Windows.Media;


    /// This class provides support for handling colors in a convenient way.
    static class ColorHelper {

        /// Create a color from a 24-bit sRGB integer value like 0xFF00FF.
        public static Color FromRgb(int rgb) {
            // Bits above the low 24 are masked off and alpha is always 0xff. Example: 0x336699
            // gives R 0x33, G 0x66, B 0x99.
            return Color.FromArgb(0xff,
                                  (byte)((rgb & 0xff0000) >> 16),
                                  (byte)((rgb & 0xff00) >> 8),
                                  (byte)(rgb & 0xff));
        }

        /// Generate a darker shade of a color. The factor is a value between 0 and 1.
        /// A factor of 0 produces the shadow tone of the color, 1 produces black.
        public static Color Darker(Color color, float factor) {
            // The factor interpolates between the shadow luminosity (about two-thirds of the
            // original) and 0, so values outside 0..1 overshoot past those ends.
            HlsColor b = new HlsColor(color);
            return b.Darker(factor);
        }

        /// Darken a color. Equivalent to Darker(color, 0.5f);
        public static Color Darker(Color color) {
            HlsColor hls = new HlsColor(color);
            return hls.Darker(0.5f);
        }

        /// Brighten a color. Equivalent to Brighter(color, 0.5f);
        public static Color Brighter(Color color) {
            HlsColor hls = new HlsColor(color);
            return hls.Brighter(0.5f);
        }

        /// Brighten a color. The factor is a value between 0 and 1.
        public static Color Brighter(Color color, float factor) {
            HlsColor hsv = new HlsColor(color);
            return hsv.Brighter(factor);
        }

        /// Generate a 3-color vertical gradient from the color, a brighter and a darker shade of it.
        public static LinearGradientBrush CreateGradient(Color color) {
            // Stops run original, brighter, darker from offset 0 to 1, and the relative points
            // (0,0) to (0,1) make the gradient vertical: base color on top, highlight in the
            // middle, shade at the bottom.
            Color c = Brighter(color, 0.2f);
            Color e = Darker(color, 0.2f);
            GradientStopCollection collection = new GradientStopCollection();
            collection.Add(new GradientStop() {
                Color = color,
                Offset = 0
            });
            collection.Add(new GradientStop() {
                Color = c,
                Offset = 0.5
            });
            collection.Add(new GradientStop() {
                Color = e,
                Offset = 1.0
            });
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.GradientStops = collection;
            brush.StartPoint = new System.Windows.Point(0, 0);
            brush.EndPoint = new System.Windows.Point(0, 1);
            return brush;
        }

        /// <summary>
        /// Integer HLS model: channels 0..255 map to hue, saturation and luminosity 0..240, and
        /// most divisions add half the divisor first so results round instead of truncating.
        /// </summary>
        struct HlsColor {
            public HlsColor(Color color) {
                int red = (int)color.R;
                int green = (int)color.G;
                int blue = (int)color.B;
                int max = System.Math.Max(System.Math.Max(red, green), blue);
                int min = System.Math.Min(System.Math.Min(red, green), blue);
                int sum = max + min;
                // Luminosity is (max+min)*240/510, rounded. Example: pure red (255,0,0) gives
                // (61200+255)/510 = 120.
                _luminosity = (sum * HlsMax + RgbMax) / (2 * RgbMax);
                int delta = max - min;
                // A gray has no dominant channel, so saturation is 0 and hue takes the
                // placeholder; returning here also avoids dividing by a zero delta below.
                if (delta == 0) {
                    _saturation = 0;
                    _hue = UndefinedHue;
                    return;
                }
                // Saturation is delta relative to sum in the dark half and to (510-sum) in the
                // light half. For pure red, (61200+127)/255 = 240.
                if (_luminosity <= (HlsMax / 2)) {
                    _saturation = ((delta * HlsMax) + (sum / 2)) / sum;
                } else {
                    _saturation = ((delta * HlsMax) + ((2 * RgbMax - sum) / 2)) / (2 * RgbMax - sum);
                }
                // Each channel's distance from the max is scaled to 40 (one sixth of 240); hue
                // starts at 0, 80 or 160 depending on which channel is largest. For pure red both
                // greenDelta and blueDelta are 40, so hue = 0.
                int redDelta = ((max - red) * 40 + delta / 2) / delta;
                int greenDelta = ((max - green) * 40 + delta / 2) / delta;
                int blueDelta = ((max - blue) * 40 + delta / 2) / delta;
                if (red == max) {
                    _hue = blueDelta - greenDelta;
                } else if (green == max) {
                    _hue = 80 + redDelta - blueDelta;
                } else {
                    _hue = 160 + greenDelta - redDelta;
                }
                // Wraps hue back into 0..240 after the sector offsets and differences.
                if (_hue < 0) {
                    _hue += HlsMax;
                }
                if (_hue > HlsMax) {
                    _hue -= HlsMax;
                }
            }

            public int Luminosity {
                get {
                    return _luminosity;
                }
            }

            public Color Darker(float factor) {
                int dark = 0;
                // ShadowAdjust scales luminosity to 667/1000 of itself, then the factor moves it
                // toward 0. Example: luminosity 120 gives adjusted 80, and factor 0.5 gives 80 -
                // 40 = 40.
                int adjusted = AdjustLuminosity(ShadowAdjust, true);
                return FromHls((int)_hue, (int)(adjusted - ((adjusted - dark) * factor)), (int)_saturation);
            }

            public override bool Equals(object obj) {
                if (!(obj is HlsColor))
                    return false;

                HlsColor other = (HlsColor)obj;
                return _hue == other._hue && _saturation == other._saturation && _luminosity == other._luminosity;
            }

            public static bool operator ==(HlsColor left, HlsColor right) {
                return left.Equals(right);
            }

            public static bool operator !=(HlsColor left, HlsColor right) {
                return !left.Equals(right);
            }

            public override int GetHashCode() {
                // Uses the same three fields as Equals, so equal values always hash equally,
                // though distinct values can share a hash because the shifted fields overlap.
                return _hue << 6 | _saturation << 2 | _luminosity;
            }

            public Color Brighter(float factor) {
                int luminosity = _luminosity;
                // HighlightAdjust moves luminosity halfway toward 241, and the factor interpolates
                // from the current luminosity to that target. Example: luminosity 120 gives
                // (60000+120500)/1000 = 180, and factor 0.5 gives 120 + 30 = 150.
                int adjusted = AdjustLuminosity(HighlightAdjust, true);
                return FromHls(_hue, luminosity + (int)((adjusted - luminosity) * factor), _saturation);
            }

            int AdjustLuminosity(int adjustment, bool scale) {
                return ApplyAdjustment(_luminosity, adjustment, scale);
            }

            // luminosity is a color's luminosity, adjustment is a change in thousandths. scale
            // specifies whether the change is proportional rather than linear.
            int ApplyAdjustment(int luminosity, int adjustment, bool scale) {
                // if no adjustment is specified, then do nothing
                if (adjustment == 0) {
                    return luminosity;
                }
                if (scale) {
                    if (adjustment > 0) {
                        // A positive proportional adjustment blends the luminosity toward HlsMax+1
                        // by adjustment/1000, computed in long; a negative one shrinks it
                        // proportionally toward 0.
                        return (int)(((long)luminosity * (1000 - adjustment) + (long)(HlsMax + 1) * adjustment) / 1000);
                    } else {
                        return luminosity * (adjustment + 1000) / 1000;
                    }
                }
                // linear adjustment
                int result = luminosity;
                // The linear path shifts by a fixed share of HlsMax and clamps the result to
                // 0..HlsMax.
                result += (int)(adjustment * (long)HlsMax / 1000);
                if (result < 0) {
                    result = 0;
                }
                if (result > HlsMax) {
                    result = HlsMax;
                }
                return result;
            }

            // returns a Color with the given hue, luminosity and saturation.
            Color FromHls(int hue, int luminosity, int saturation) {
                byte red, green, blue;
                // With zero saturation every channel is the same gray, scaled from 0..240 back to
                // 0..255.
                if (saturation == 0) {
                    byte gray = (byte)((luminosity * RgbMax) / HlsMax);
                    blue = gray;
                    green = gray;
                    red = gray;
                } else // saturation != 0
                {
                    int magic2;

                    // magic2 is the upper channel level and magic1 = 2*luminosity - magic2 the
                    // lower one; the hue decides where between them each channel falls.
                    if (luminosity <= HlsMax / 2) {
                        magic2 = ((luminosity * (HlsMax + saturation) + HlsMax / 2) / HlsMax);
                    } else {
                        magic2 = ((luminosity + saturation) - ((luminosity * saturation) + HlsMax / 2) / HlsMax);
                    }
                    int magic1 = 2 * luminosity - magic2;

                    // Red, green and blue sample the hue a third of the circle apart (+80, 0,
                    // -80); HueToRgb wraps those offsets, and each result is rounded back to
                    // 0..255.
                    red = (byte)(((HueToRgb(magic1, magic2, hue + HlsMax / 3) * RgbMax) + HlsMax / 2) / HlsMax);
                    green = (byte)(((HueToRgb(magic1, magic2, hue) * RgbMax) + HlsMax / 2) / HlsMax);
                    blue = (byte)(((HueToRgb(magic1, magic2, hue - HlsMax / 3) * RgbMax) + HlsMax / 2) / HlsMax);
                }
                return Color.FromArgb(0xff, red, green, blue);
            }

            int HueToRgb(int n1, int n2, int hue) {
                if (hue < 0) {
                    hue += HlsMax;
                }
                if (hue > HlsMax) {
                    hue -= HlsMax;
                }
                int result;
                // Piecewise ramp over the 0..240 hue circle: rising from n1 to n2 over 0..40,
                // holding n2 until 120, falling back to n1 by 160, then staying at n1.
                if (hue < HlsMax / 6) {
                    result = n1 + (((n2 - n1) * hue + HlsMax / 12) / (HlsMax / 6));
                } else if (hue < HlsMax / 2) {
                    result = n2;
                } else if (hue < HlsMax * 2 / 3) {
                    result = n1 + (((n2 - n1) * (HlsMax * 2 / 3 - hue) + HlsMax / 12) / (HlsMax / 6));
                } else {
                    result = n1;
                }
                return result;
            }

            /// <summary>
            /// Adjustments are in thousandths as read by ApplyAdjustment; UndefinedHue is the hue
            /// stored for grays.
            /// </summary>
            const int ShadowAdjust = -333;
            const int HighlightAdjust = 500;
            const int WatermarkAdjust = -50;
            const int Range = 240;
            const int HlsMax = 240;
            const int RgbMax = 255;
            const int UndefinedHue = 160;

            int _hue; // hue, 0 .. 240, 'UndefinedHue' if uncolored
            int _saturation; // saturation, 0 .. 240
            int _luminosity; // luminosity, 0 .. 240
        }
    }
}
