using System;
using System.Windows;
using System.Windows.Media;

namespace TorroNix.Preview
{
    // https://www.rapidtables.com/convert/color/hsv-to-rgb.html
    class HsvColor
    {
        private readonly Byte m_alpha;
        private readonly Single m_H;
        private readonly Single m_S;
        private readonly Single m_V;

        public HsvColor(Byte a, Single h, Single s, Single v)
        {
            m_alpha = a;
            // The modulo brings hue into 0 to 360 only for non-negative input; a negative h stays
            // negative. The same holds for s and v in 0 to 1, except that exactly 1 is kept as 1, so
            // s = 1 stays fully saturated.
            m_H = h % 360f;
            m_S = s == 1f ? 1f : s % 1f;
            m_V = v == 1f ? 1f : v % 1f;
        }

        public HsvColor(Single h, Single s, Single v) : this(255, h, s, v)
        {
        }


        public Byte Alpha => m_alpha;
        public Single Hue => m_H;
        public Single Saturation => m_S;
        public Single Value => m_V;

        public Color ToRgb()
        {
            var H = Hue % 360f;
            var S = Saturation == 1f ? 1f : Saturation % 1f;
            var V = Value == 1f ? 1f : Value % 1f;

            // With zero saturation the result is grey at V. For example, V = 0.5 gives 127 on each
            // channel.
            if (S == 0f)
                return Color.FromArgb(Alpha, (byte)(V * 255), (byte)(V * 255), (byte)(V * 255));

            Single c1, c2, c3;

            // "The conversion requires first the calculation of hue prime, then two intermediary values."
            if (V >= 0.5)
            {
                c1 = (V - V * S) + S;        // <=> V - (V*S) + S. -> The higher
                c3 = (V + V * S) - S;        // <=> V + (V*S) - S. -> The lower
            }
            else
            {
                c1 = V + V * S;
                c3 = V - V * S;
            }

            // "Hue prime gives the hexadecimal range (between 0 and 5) to which R'G'B' corresponds"
            Byte hp = (Byte)Math.Floor(H / 60f);

            if (H >= 300f)
                H -= 360f;

            H /= 60f;
            // This turns H into the position inside a two-sector pair. For example, H = 200
            // becomes 3.33, hp = 3, and the subtraction of 2 leaves 1.33.
            H -= 2f * (Single)Math.Floor(((hp + 1f) % 6f) / 2f); // <=> H mod 2

            // R'G'B'
            // "Calculate 'X', another intermediary value used to calculate 'R1,G1,B1'
            if (hp % 2 == 0)
                c2 = (H * (c1 - c3)) + c3;        // Even Sector
            else
                c2 = c3 - (H * (c1 - c3));        //  Odd Sector
            // Note: The formula to calculate X in the even section is (hue prime * (C1-C3)) + C3, in the odd section it is C3 - (hue prime * (C1-C3)), so only the sign of the first operator changes.


            // RGB
            Byte r = (Byte)(c1 * 255);
            Byte g = (Byte)(c2 * 255);
            Byte b = (Byte)(c3 * 255);
            // Each sector permutes the same three levels. c1 is the highest, c3 the lowest and c2
            // the middle, which drives the channel that moves across the sector.
            switch (hp)
            {
                case 1: return Color.FromArgb(Alpha, g, r, b);
                case 2: return Color.FromArgb(Alpha, b, r, g);
                case 3: return Color.FromArgb(Alpha, b, g, r);
                case 4: return Color.FromArgb(Alpha, g, b, r);
                case 5: return Color.FromArgb(Alpha, r, b, g);
                default: return Color.FromArgb(Alpha, r, g, b);
            }
        }
    }
}
