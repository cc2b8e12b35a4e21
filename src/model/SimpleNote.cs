/*
 * Plain mutable data holder: public timing fields, an integer list, a rest flag and WPF
 * rectangles.
 */
using System.Collections.Generic;
using System.Windows;

namespace dalroren.model
{
    public class SimpleNote 
    {
        public long duration;

        public long start;

        public List<int> notes;

        public bool rest;

        /// <summary>
        /// Starts as an empty list so rectangles can be added directly, unlike notes, which
        /// defaults to null.
        /// </summary>
        public List<global::System.Windows.Rect> rects = new List<global::System.Windows.Rect>();

    }
}
