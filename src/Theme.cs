using System.Drawing;
using System.Windows.Forms;

namespace NvmeDoctor
{
    /// <summary>
    /// The dark palette and fonts shared by the main window and the dialogs.
    /// </summary>
    static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(17, 20, 26);
        public static readonly Color Header = Color.FromArgb(22, 26, 34);
        public static readonly Color Console = Color.FromArgb(12, 14, 19);
        public static readonly Color Raised = Color.FromArgb(34, 39, 49);
        public static readonly Color Border = Color.FromArgb(48, 55, 68);
        public static readonly Color Fg = Color.FromArgb(226, 231, 238);
        public static readonly Color Muted = Color.FromArgb(139, 148, 162);
        public static readonly Color Accent = Color.FromArgb(22, 150, 82);
        public static readonly Color AccentHover = Color.FromArgb(30, 178, 98);
        public static readonly Color Blue = Color.FromArgb(96, 165, 250);
        public static readonly Color Green = Color.FromArgb(74, 222, 128);
        public static readonly Color Amber = Color.FromArgb(245, 166, 35);
        public static readonly Color Red = Color.FromArgb(220, 48, 48);
        public static readonly Color RedText = Color.FromArgb(248, 113, 113);

        // Mono substitutes its default sans family when Segoe UI is not installed.
        public static Font Ui(float size) { return new Font("Segoe UI", size); }
        public static Font UiBold(float size) { return new Font("Segoe UI", size, FontStyle.Bold); }

        /// <summary>
        /// The workers write log lines and list cells in colours chosen for a white background;
        /// this turns them into readable ones on the dark console. Compared by ARGB because
        /// Color.Black and FromArgb(0, 0, 0) are not Equal. Unknown colours pass through.
        /// </summary>
        public static Color Map(Color c)
        {
            int a = c.ToArgb();
            if (a == Color.Black.ToArgb()) return Fg;
            if (a == Color.DimGray.ToArgb() || a == Color.Gray.ToArgb()) return Muted;
            if (a == Color.Navy.ToArgb() || a == Color.FromArgb(60, 150, 230).ToArgb()) return Blue;
            if (a == Color.Firebrick.ToArgb() || a == Color.FromArgb(200, 30, 30).ToArgb() || a == Color.FromArgb(170, 20, 20).ToArgb()) return RedText;
            if (a == Color.FromArgb(200, 120, 0).ToArgb()) return Amber;
            if (a == Color.FromArgb(30, 130, 50).ToArgb()) return Green;
            return c;
        }

        /// <summary>
        /// Themes a dialog built with default colours. Labels and check boxes inherit the form's
        /// colours, so only explicit light-theme colours are mapped; input boxes and lists carry
        /// their own white defaults and are set here. UiButton paints itself and is left alone.
        /// </summary>
        public static void Apply(Form f)
        {
            f.BackColor = Bg; f.ForeColor = Fg;
            ApplyTo(f);
        }

        private static void ApplyTo(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is UiButton) continue;
                if (c is TextBoxBase || c is ComboBox || c is ListBox) { c.BackColor = Raised; c.ForeColor = Fg; }
                else if (c is ListView) { c.BackColor = Console; c.ForeColor = Fg; }
                else if (c is ButtonBase && !(c is CheckBox) && !(c is RadioButton))
                { c.BackColor = Raised; c.ForeColor = Fg; ((ButtonBase)c).FlatStyle = FlatStyle.Flat; }
                else
                {
                    Color m = Map(c.ForeColor);
                    if (m.ToArgb() != c.ForeColor.ToArgb()) c.ForeColor = m;
                }
                if (c is ComboBox) ((ComboBox)c).FlatStyle = FlatStyle.Flat;
                if (c is LinkLabel) { var l = (LinkLabel)c; l.LinkColor = l.VisitedLinkColor = Blue; l.ActiveLinkColor = AccentHover; }
                if (c.HasChildren) ApplyTo(c);
            }
        }
    }
}
