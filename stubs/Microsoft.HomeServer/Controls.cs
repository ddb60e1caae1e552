// Stand-in for the Windows Home Server SDK's Microsoft.HomeServer.Controls, which only the Home
// Server Console has: each control is the WinForms control it stands for.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.HomeServer.Controls
{
    public class FancyListView : ListView { }

    public class QButton : Button { }

    public class PropertyPageCheckBox : CheckBox { }

    public class WizardPageComboBox : ComboBox { }

    /// <summary>
    /// A title with a line under it.
    /// </summary>
    public class LineBox : Label
    {
        public LineBox(String title)
        {
            Text = title;
            Height = 20;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, Height - 2, Width, Height - 2);
        }
    }
}
