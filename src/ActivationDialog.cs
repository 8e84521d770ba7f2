using System;
using System.Drawing;
using System.Windows.Forms;

namespace NvmeDoctor
{
    /// <summary>
    /// Shows this PC's Machine ID (which the seller needs to issue a key) and takes the key.
    /// Results go to a label, not a message box, so the window also works headless.
    /// </summary>
    internal class ActivationDialog : Form
    {
        readonly Label status, result;
        readonly TextBox idBox, keyBox;

        public ActivationDialog()
        {
            Text = "NVMe Doctor Pro - License";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(560, 372);
            Font = Theme.Ui(9f);

            status = new Label(); status.SetBounds(16, 12, 528, 40); Controls.Add(status);
            Header("MACHINE ID (send it with your order)", 60);
            idBox = new TextBox(); idBox.ReadOnly = true; idBox.Text = AppLicense.MachineId; idBox.Font = new Font("Consolas", 11f);
            idBox.SetBounds(16, 82, 380, 28); Controls.Add(idBox);
            UiButton bCopy = Btn(BtnKind.Secondary, "Copy", 406, 80, 138);
            // The clipboard can be locked by another program, or missing without a desktop; the
            // ID can still be selected and copied by hand.
            bCopy.Click += delegate { try { Clipboard.SetText(idBox.Text); result.ForeColor = Theme.Muted; result.Text = "Machine ID copied."; } catch { } };

            Header("LICENSE KEY", 126);
            keyBox = new TextBox(); keyBox.Multiline = true; keyBox.ScrollBars = ScrollBars.Vertical; keyBox.Font = new Font("Consolas", 9f);
            keyBox.SetBounds(16, 148, 528, 110); Controls.Add(keyBox);
            result = new Label(); result.SetBounds(16, 266, 528, 48); Controls.Add(result);

            UiButton bAct = Btn(BtnKind.Primary, "Activate", 16, 322, 150);
            bAct.Click += delegate { DoActivate(); };
            UiButton bClose = Btn(BtnKind.Secondary, "Close", 394, 322, 150);
            bClose.Click += delegate { Close(); };
            CancelButton = bClose;
            Theme.Apply(this);
            // After Theme.Apply, which would otherwise reset these colours.
            idBox.BackColor = Theme.Console; keyBox.BackColor = Theme.Console;
            ShowStatus();
        }

        void Header(string text, int y)
        {
            Label l = new Label(); l.Text = text; l.Font = Theme.UiBold(8f); l.ForeColor = Theme.Muted;
            l.AutoSize = true; l.Location = new Point(16, y); Controls.Add(l);
        }

        UiButton Btn(BtnKind kind, string text, int x, int y, int w)
        {
            UiButton b = new UiButton(kind); b.Text = text; b.SetBounds(x, y, w, 34); Controls.Add(b);
            return b;
        }

        void ShowStatus()
        {
            status.Text = AppLicense.Describe();
            status.ForeColor = AppLicense.IsPro ? Theme.Green : Theme.Amber;
        }

        void DoActivate()
        {
            LicenseInfo r = AppLicense.Activate(keyBox.Text);
            ShowStatus();
            if (!r.Valid) { result.ForeColor = Theme.RedText; result.Text = r.Error; return; }
            // A valid key on an unregistered install is stored but stays Lite; the status line says why.
            result.ForeColor = AppLicense.IsPro ? Theme.Green : Theme.Amber;
            result.Text = AppLicense.IsPro ? "Pro is active. Thank you for your purchase." : "The key is valid and saved, but Pro needs a registered install.";
        }
    }
}
