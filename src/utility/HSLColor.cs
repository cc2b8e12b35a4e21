/*
 * Holds a colour as hue, saturation and lightness, each on a 0 to 1 scale, plus alpha, and
 * converts between that form and a WPF Color. The Color constructor fills the fields through
 * FromRGB. ToRgb reads them back and calls calcHue once per channel. The fields are public, so
 * callers can also set them directly before converting back.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace dalroren.utility
{
    internal class HSLColor
    {
        #region Properties
        /// <summary>
        /// Hue is a fraction of the colour wheel from 0 to 1, not degrees.
        /// </summary>
        public double _hue;
        public byte _alpha = 0xFF;
        #endregion

        /// <summary>
        /// With _hue at 0, these defaults make a new HSLColor() convert to white: lightness 1 gives
        /// both bounds in ToRgb the value 1, so every channel is 255.
        /// </summary>
        public double _saturation = 1.0;
        public double _lightness = 1.0;

        #region Constructors
        public HSLColor()
        {}

        public HSLColor(Color color)
        {
            _alpha = color.A;
            FromRGB(color);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Scales each channel to 0..1 and derives lightness, saturation and hue from the largest
        /// and smallest channel.
        /// </summary>
        void FromRGB(Color color)
        {
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;

            // The variable named max receives the smallest channel and min the largest. Delta is
            // therefore the non-negative spread, and every later use of min means the largest
            // channel.
            double max = System.Math.Min(System.Math.Min(r, g), b);
            double min = System.Math.Max(System.Math.Max(r, g), b);
            double delta = min - max;

            _lightness = (min + max) / 2;

            // Equal channels are a grey. Hue and saturation are set to 0, which also avoids
            // dividing by a zero delta.
            if (delta == 0)
            {
                _hue = 0;
                _saturation = 0;
            }
            else
            {
                _saturation = _lightness < 0.5 ? delta / (min + max) : delta / (2 - min - max);
                double deltaR = ((min - r) / 6 + (delta / 2)) / delta;
                double deltaG = ((min - g) / 6 + (delta / 2)) / delta;
                double deltaB = ((min - b) / 6 + (delta / 2)) / delta;

                double hue;
                // Pure red (255, 0, 0) gives largest 1, smallest 0, delta 1, lightness 0.5 and
                // saturation 1. deltaG and deltaB are both about 0.667, so hue is 0.
                if (r == min)
                    hue = deltaB - deltaG;
                else if (g == min)
                    hue = (1.0 / 3) + deltaR - deltaB;
                else
                    hue = (2.0 / 3) + deltaG - deltaR;

                // Wraps hue back into the 0..1 range.
                if (hue < 0)
                    hue += 1.0;

                if (hue > 1)
                    hue -= 1.0;

                _hue = hue;
            }
        }

        /// <summary>
        /// Computes one channel value for a hue position. Here temp1 receives the lower bound and
        /// temp2 the upper one, because ToRgb passes them in that order. Hue is first wrapped by
        /// one turn; then the sixth of the wheel it falls in picks a rising, full, falling or low
        /// value. The result is rounded to the nearest byte.
        /// </summary>
        byte calcHue(double temp1, double temp2, double hue)
        {
            if (hue < 0)
            {
                hue = hue + 1.0;
            }
            else if (hue > 1.0)
            {
                hue = hue - 1.0;
            }

            double value = temp1;

            if ((hue * 6.0) < 1.0)
            {
                value = temp1 + (temp2 - temp1) * hue * 6.0;
            }
            else if (hue * 2 < 1.0)
            {
                value = temp2;
            }
            else if (hue * 3 < 2.0)
            {
                value = temp1 + (temp2 - temp1) * ((2.0 / 3) - hue) * 6.0;
            }

            return (byte)(value * 255.0 + 0.5);
        }

        public Color ToRgb()
        {
            double hue = this._hue;
            double saturation = this._saturation;
            double lightness = this._lightness;

            // Grey path, with lightness clamped by hand. For example, 0.5 gives (int)32768 >> 8 =
            // 128.
            if (saturation == 0)
            {
                uint value;
                if (lightness < 0.0)
                    value = 0;
                else if (lightness >= 1.0)
                    value = 0xFF;
                else
                    value = (uint)((int)(lightness * 65536.0) >> 8);
                return Color.FromArgb(this._alpha, (byte)value, (byte)value, (byte)value);
            }

            // Upper and lower bounds of the channel range. For red at lightness 0.5 and saturation
            // 1 they are 1 and 0, and the three hue positions, offset by a third of a turn, yield
            // 255, 0 and 0.
            double temp1 = lightness < 0.5 ? lightness * (1.0 + saturation) : (lightness + saturation) - (lightness * saturation);
            double temp2 = 2.0 * lightness - temp1;

            return Color.FromArgb(this._alpha, calcHue(temp2, temp1, hue + (1.0 / 3)), calcHue(temp2, temp1, hue), calcHue(temp2, temp1, hue - (1.0 / 3)));
        }
        #endregion
    }

}
