/*
 * Holds one Tree column's layout: its left position, a width kept at or above MinimumWidth,
 * padding and separator positions. The column's index is fixed when the owning tree creates it.
 */
using System;

namespace Dorvara.Gui.NodeViews
{
    public class TreeColumn
    {
        private Tree owner;
        /// <summary>
        /// Writing this field directly skips the minimum-width clamp in Width.
        /// </summary>
        public int width = -1;
        #region Constructor
        internal TreeColumn(Tree owner, int index)
        {
            this.owner = owner;

            IsResizable = true;
            MinimumWidth = -1;

            Index = index;

            VerticalSeparatorPosition = -1;
            SnapSeparatorPosition = -1;

            LeftPadding = 0;
            RightPadding = 0;
        }
        #endregion

        #region Public Fields
        public int Left { get; internal set; }
        public string Name { get; set; }
        public int Width
        {
            get
            {
                return width;
            }
            set
            {
                // With MinimumWidth 20, a value of 10 is stored as 20; changing MinimumWidth later
                // does not reclamp a width already set.
                width = Math.Max(MinimumWidth, value);
            }
        }
        public bool IsResizable { get; set; }
        public int MinimumWidth { get; set; }

        // space on the left side of the column contents
        public int LeftPadding { get; set; }
        // space on the right of the column contents
        public int RightPadding { get; set; }
        public int Index { get; private set; }
        public int VerticalSeparatorPosition { get; set; }

        public int SnapSeparatorPosition { get; set; }
        #endregion
    }
}
