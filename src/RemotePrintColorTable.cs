/*
 * Menu colours for the menu strip and the tray menu: white drop-downs, a light blue highlight for
 * the hovered or open item and a slate border.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RemotePrint.Server;

internal sealed class RemotePrintColorTable : ProfessionalColorTable
{
    private static readonly Color Highlight = Color.FromArgb(239, 246, 255);
    private static readonly Color HighlightBorder = Color.FromArgb(191, 219, 254);
    private static readonly Color Border = Color.FromArgb(226, 232, 240);

    public override Color MenuItemSelected => Highlight;
    public override Color MenuItemSelectedGradientBegin => Highlight;
    public override Color MenuItemSelectedGradientEnd => Highlight;
    public override Color MenuItemPressedGradientBegin => Highlight;
    public override Color MenuItemPressedGradientEnd => Highlight;
    public override Color MenuItemBorder => HighlightBorder;
    public override Color MenuBorder => Border;
    public override Color ToolStripDropDownBackground => Color.White;
    public override Color ImageMarginGradientBegin => Color.White;
    public override Color ImageMarginGradientMiddle => Color.White;
    public override Color ImageMarginGradientEnd => Color.White;
    public override Color SeparatorDark => Border;
}
