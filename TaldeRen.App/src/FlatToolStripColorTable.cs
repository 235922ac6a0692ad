/*
 * Colours for the tray menu's professional renderer: one flat light surface without gradients,
 * the soft violet selection and the border colour of the interface language popup.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TaldeRen.App;

internal sealed class FlatToolStripColorTable : ProfessionalColorTable
{
    static readonly Color Surface = Color.FromArgb(255, 253, 251), Selection = Color.FromArgb(240, 235, 255), Border = Color.FromArgb(225, 219, 236);
    public override Color ToolStripDropDownBackground => Surface;
    public override Color ImageMarginGradientBegin => Surface;
    public override Color ImageMarginGradientMiddle => Surface;
    public override Color ImageMarginGradientEnd => Surface;
    public override Color MenuBorder => Border;
    public override Color MenuItemBorder => Selection;
    public override Color MenuItemSelected => Selection;
    public override Color MenuItemSelectedGradientBegin => Selection;
    public override Color MenuItemSelectedGradientEnd => Selection;
    public override Color SeparatorDark => Border;
    public override Color SeparatorLight => Surface;
}
