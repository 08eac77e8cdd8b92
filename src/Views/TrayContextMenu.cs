using System.Windows.Forms;

namespace PrideVio.Views;

public static class TrayContextMenu
{
    public static ToolStripMenuItem MakeItem(string text, string glyph, EventHandler onClick) => throw new NotImplementedException();

    public static void Apply(ContextMenuStrip menu) => throw new NotImplementedException();
}
