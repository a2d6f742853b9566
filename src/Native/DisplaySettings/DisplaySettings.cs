/*
 * Holds one display mode's size, orientation, color depth and refresh rate, and formats them as
 * text.
 */
namespace Native.DisplaySettings
{
    using System;

    internal struct DisplaySettings
    {
        public int Index { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public Orientation Orientation { get; set; }

        public int BitCount { get; set; }

        public int Frequency { get; set; }

        /// <summary>
        /// Orientation is printed as its number, so a mode might read 1920 by 1080, 0, 32 Bit, 60
        /// Hertz.
        /// </summary>
        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} by {1}, {2}, {3} Bit, {4} Hertz", this.Width, this.Height, (int)this.Orientation, this.BitCount, this.Frequency);
    }
}
