/*
 * Declares enumerations for color templates, selecting corners, custom button states and text
 * alignment.
 */
using System;
using System.Windows.Forms;

namespace BrisalioControls
{
    public enum ColorTemplate
    {
        Black, Grey
    }

    [Flags]
    public enum Corners
    {
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 4,
        BottomRight = 8,
        /// <summary>
        /// All ORs the four single-bit corner values, giving 15, so any subset of corners can be
        /// combined and tested with flags.
        /// </summary>
        All = TopLeft | TopRight | BottomLeft | BottomRight,
    }

    public enum CustomButtonState
    {
        Normal = 1,
        Hot = 2,
        Pressed = 3,
        Disabled = 4,
        Focused = 5
    }

    public enum TextAlign
    {
        Center,
        Left,
        Vertically,
    }
}
