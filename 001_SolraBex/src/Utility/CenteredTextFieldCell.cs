/*
 * Text field cell that copies the look and editing settings of an existing cell and draws its text
 * vertically centered by moving the frame before the base class draws.
 */
using MonoMac.AppKit;
using MonoMac.Foundation;
using System.Drawing;

namespace SolraBex.Utility
{
    public class CenteredTextFieldCell : NSTextFieldCell
    {
        /// <summary>
        /// Copies only the listed properties; anything else keeps this cell's defaults.
        /// </summary>
        public CenteredTextFieldCell(NSTextFieldCell cellToCenter)
        {
            this.Alignment = cellToCenter.Alignment;
            this.AllowsUndo = cellToCenter.AllowsUndo;
            this.AttributedStringValue = cellToCenter.AttributedStringValue;
            this.BackgroundColor = cellToCenter.BackgroundColor;
            this.BackgroundStyle = cellToCenter.BackgroundStyle;
            this.Bezeled = cellToCenter.Bezeled;
            this.BezelStyle = cellToCenter.BezelStyle;
            this.CellType = cellToCenter.CellType;
            this.ControlSize = cellToCenter.ControlSize;
            this.ControlTint = cellToCenter.ControlTint;
            this.ControlView = cellToCenter.ControlView;
            this.DrawsBackground = cellToCenter.DrawsBackground;
            this.Editable = cellToCenter.Editable;
            this.Font = cellToCenter.Font;
            this.ImportsGraphics = cellToCenter.ImportsGraphics;
            this.Selectable = cellToCenter.Selectable;
            this.TextColor = cellToCenter.TextColor;
            this.TruncatesLastVisibleLine = cellToCenter.TruncatesLastVisibleLine;
            this.UserInterfaceLayoutDirection = cellToCenter.UserInterfaceLayoutDirection;
            this.UsesSingleLineMode = cellToCenter.UsesSingleLineMode;
            this.Wraps = cellToCenter.Wraps;
        }

        public override void DrawInteriorWithFrame(RectangleF cellFrame, NSView inView)
        {
            cellFrame = AdjustTextRenderingPosition(cellFrame, this.AttributedStringValue);
            base.DrawInteriorWithFrame(cellFrame, inView);
        }

        /// <summary>
        /// Estimates lines from how often the single-line text width fits the cell width, then
        /// centers that many line heights. Example: width 250 in a 100-wide cell gives (int)3.5 = 3
        /// lines; at height 15 the text is 45 tall, so a 60-tall frame at Y 10 moves to Y 17.5.
        /// Only Y changes; text taller than the frame lowers Y.
        /// </summary>
        public static RectangleF AdjustTextRenderingPosition(RectangleF cellFrame, NSAttributedString attrString)
        {
            var expectedLines = (int)(1f + attrString.Size.Width / cellFrame.Size.Width);
            var textHeight = attrString.Size.Height * expectedLines;
            var yLocation = cellFrame.Y + (cellFrame.Size.Height - textHeight) / 2;
            cellFrame.Y = yLocation;
            return cellFrame;
        }
    }
}
