using System;
using System.Windows.Forms;
using Grasshopper.GUI;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Runtime;

namespace Firefly2.GH1.Arduino
{
  /// <summary>
  /// A scrollable <see cref="ListBox"/> for embedding in a context menu: a shared helper so every menu that lists
  /// pins scrolls alike instead of lining its items up in a tall column.
  /// </summary>
  internal static class MenuListBox
  {
    /// <summary>
    /// Create a scrollable list wide enough for its longest item: the height is a fixed standard size; the width is
    /// measured (at 13pt on macOS) to show at least one whole line, capped so a huge label scrolls horizontally
    /// rather than wrecking the menu.
    /// </summary>
    public static ListBox Create(string[] items, SelectionMode selectionMode)
    {
      // 150 px at 100% scale, e.g. 225 px at 150%; serves as both the height and the minimum
      // width.
      int standardSize = (int) (150F * GH_GraphicsUtil.UiScale);
      var listBox = new ListBox
      {
        BorderStyle = BorderStyle.FixedSingle,
        Height = standardSize
      };
      listBox.SelectionMode = selectionMode;
      listBox.Sorted = false;

      // Fit the widest line: measure with a 13pt font on macOS and with Grasshopper's own string metric, within a
      // floor (never narrower than the standard size) and a ceiling (a label past that scrolls horizontally instead).
      int widestLine = 0;
      {
        var font = listBox.Font;
        // Only created on macOS when the list font is under 13pt; otherwise null, and the using
        // statement ignores it.
        using var rhinoSizedFont = !HostUtils.RunningOnOSX || font.SizeInPoints >= 13 ? null : new Font(font.FontFamily, 13);
        var measuringFont = rhinoSizedFont ?? font;
        foreach (string item in items)
        {
          widestLine = Math.Max(widestLine, TextRenderer.MeasureText(item, measuringFont).Width);
          // Takes the larger of the two measurements so the list is wide enough under either one.
          widestLine = Math.Max(widestLine, GH_FontServer.StringWidth(item, GH_FontServer.Standard));
        }
      }
      int ceilingWidth = (int) (400 * GH_GraphicsUtil.UiScale);
      // 48 scaled pixels of room for the border and scroll bar; e.g. a 300 px item at 100% gives
      // 348, and a 500 px item is capped at 400.
      listBox.Width = Math.Clamp(widestLine + (int) (48 * GH_GraphicsUtil.UiScale), standardSize, ceilingWidth);

      listBox.Items.AddRange(items);
      return listBox;
    }

    /// <summary>
    /// Close the whole context-menu chain the <paramref name="item"/> (the listbox's host item) belongs to, from the
    /// outermost popup down.
    /// </summary>
    public static void CloseMenuChain(ToolStripMenuItem item)
    {
      try
      {
        // Walk the popup chain back from whichever popup directly holds the item.
        ToolStrip? root = item.Owner;
        // Climbs from each drop-down to the strip that owns its parent item until it reaches a
        // strip with no owner item.
        while (root is ToolStripDropDown { OwnerItem.Owner: { } parent })
          root = parent;
        (root as ToolStripDropDown)?.Close(ToolStripDropDownCloseReason.ItemClicked);
      }
      catch { }
    }
  }
}
