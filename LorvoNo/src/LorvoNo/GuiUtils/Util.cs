/*
 * Walks the control tree below a parent depth-first, visiting a child before its descendants.
 * `FindControl` returns the first match by name or null. `EnumControls` lazily yields every
 * descendant, excluding the parent itself.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorvoNo.GuiUtils
{
    public static class Util
    {
        public static Control FindControl(Control parent, string name)
        {
            foreach (Control child in parent.Controls)
            {
                // Matching is exact and case-sensitive; with duplicate names, the first one met in
                // the walk wins.
                if (child.Name == name) return child;
                var child1 = FindControl(child, name);
                if (child1 != null) return child1;
            }
            return null;
        }

        public static IEnumerable<Control> EnumControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var child1 in EnumControls(child)) yield return child1;
            }
        }
    }
}
