/*
 * Holds one monitor's bounds, copied from a Rectangle, and orders them so that two layouts can be
 * compared monitor by monitor.
 */
using System;
using System.Drawing;

namespace SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo
{
    public class ScreenInfo : IComparable<ScreenInfo>
    {
        public ScreenInfo(Rectangle rec)
        {
            this.Width = rec.Width;
            this.Height = rec.Height;
            this.X = rec.X;
            this.Y = rec.Y;
        }

        /// <summary>
        /// Screen width
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Screen height
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Left top corner x
        /// </summary>
        public int X { get; set; }

        /// <summary>
        /// Left top corner y
        /// </summary>
        public int Y { get; set; }


        /// <summary>
        /// Compares X, then Y, then Width, then Height, and returns the first difference; 0 means
        /// identical bounds. For example, (0,0,1920,1080) against (0,0,1920,1200) gives a negative
        /// result from Height. other must not be null.
        /// </summary>
        public int CompareTo(ScreenInfo other)
        {
            if (this.X != other.X)
            {
                return this.X.CompareTo(other.X);
            }

            if (this.Y != other.Y)
            {
                return this.Y.CompareTo(other.Y);
            }

            if (this.Width != other.Width)
            {
                return this.Width.CompareTo(other.Width);
            }

            if (this.Height != other.Height)
            {
                return this.Height.CompareTo(other.Height);
            }

            return 0;
        }
    }
}
