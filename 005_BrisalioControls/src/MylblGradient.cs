/*
 * Presets a gradient label with a bold 11.25-point font, white text, a light-gray first colour, a
 * vertical gradient, centred text and a height of 46.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
namespace BrisalioControls
{
public class MylblGradient : lblGradient
{
    public MylblGradient()
        : base()

    {
        AutoSize = false;
        Font = new System.Drawing.Font("Microsoft Sans Serif", (float)(11.25), FontStyle.Bold
            , System.Drawing.GraphicsUnit.Point, ((byte)(238)));
        ForeColor = Color.White;
        barva1 = Color.LightGray;
        LinGradMode = LinearGradientMode.Vertical;
        TextAlign = ContentAlignment.MiddleCenter;
        Height = 46;
        SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
        SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
        // AutoSize is set to false again after the SetAutoSizeMode calls, so the fixed height
        // stays.
        AutoSize = false;
    }
}
}
