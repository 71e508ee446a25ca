using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EvteZo.Tests
{
    internal static class TestSupport
    {
        public static IEnumerable<T> FindControls<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match)
                {
                    yield return match;
                }

                foreach (T nested in FindControls<T>(child))
                {
                    yield return nested;
                }
            }
        }

        public static Button FindButton(Control parent, string text)
        {
            return FindControls<Button>(parent).First(button => button.Text == text);
        }
    }
}
