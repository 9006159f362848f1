/*
 * Sixteen transition effects, each with a Description label for display. The underlying numbers
 * follow declaration order, from sliceDown at 0 to random at 15, so inserting or reordering
 * members changes the number of every later member and changes the meaning of any stored integer
 * value.
 */
using System;
using System.ComponentModel;

namespace Prirador.SharePoint.ImageSlider
{
    public enum TransitionTypeEnum
    {
        /// <summary>
        /// Zero value, so an unset TransitionTypeEnum field reads as sliceDown.
        /// </summary>
        [Description("Slice down")]
        sliceDown,
        [Description("Slice down-left")]
        sliceDownLeft,
        [Description("Slice up")]
        sliceUp,
        [Description("Slice up-left")]
        sliceUpLeft,
        [Description("Slice up-down")]
        sliceUpDown,
        [Description("Slice up-down-left")]
        sliceUpDownLeft,
        [Description("Fold")]
        fold,
        [Description("Fade")]
        fade,
        [Description("Slide in left")]
        slideInLeft,
        [Description("Slide in right")]
        slideInRight,
        [Description("Box random")]
        boxRandom,
        [Description("Box rain")]
        boxRain,
        [Description("Box rain reverse")]
        boxRainReverse,
        [Description("Box rain grow")]
        boxRainGrow,
        [Description("Box rain grow reverse")]
        boxRainGrowReverse,
        /// <summary>
        /// Separate from boxRandom, which is 10; random is 15.
        /// </summary>
        [Description("Random")]
        random
    }
}
