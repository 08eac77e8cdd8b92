using System.Drawing;
using System.Windows.Forms;

namespace PrideVio.Views;

/// <summary>트레이 메뉴: 각 항목의 Tag에 담긴 Segoe MDL2 글리프를 이미지 여백에 그립니다.</summary>
public static class TrayContextMenu
{
    public static ToolStripMenuItem MakeItem(string text, string glyph, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(text) { Tag = glyph };
        item.Click += onClick;
        return item;
    }

    public static void Apply(ContextMenuStrip menu)
    {
        menu.ShowImageMargin = true;
        menu.Renderer = new GlyphRenderer();
    }

    private sealed class GlyphRenderer : ToolStripProfessionalRenderer
    {
        private static readonly Font GlyphFont = new("Segoe MDL2 Assets", 10f);

        // The image margin in menu coordinates, recorded when the menu background is painted,
        // which happens before its items are painted.
        private Rectangle _margin;

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            base.OnRenderImageMargin(e);
            _margin = e.AffectedBounds;
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // A checked item with a glyph gets the check background only; the glyph is drawn on it.
            if (e.Item.Tag is not string)
            {
                base.OnRenderItemCheck(e);
                return;
            }
            using var brush = new SolidBrush(ColorTable.CheckBackground);
            e.Graphics.FillRectangle(brush, e.ImageRectangle);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            base.OnRenderItemText(e);
            if (e.Item.Tag is not string glyph) return;
            // Item painting uses item coordinates.
            var area = new Rectangle(_margin.Left - e.Item.Bounds.Left, 0, _margin.Width, e.Item.Height);
            TextRenderer.DrawText(e.Graphics, glyph, GlyphFont, area, e.TextColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
