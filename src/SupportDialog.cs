using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace NvmeDoctor
{
    /// <summary>The maker's contact links.</summary>
    static class Company
    {
        /// <summary>
        /// Opens a web or mailto link with the desktop's handler (xdg-open under Mono). A missing
        /// browser or mail client is not worth an error box, so any failure is ignored.
        /// </summary>
        public static void Open(string url)
        {
            try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } }
            catch { }
        }
    }

    /// <summary>
    /// Support window: the maker's logo, WhatsApp and website QR codes, and the contact links.
    /// Any image may be null (missing resource); a short text then takes its place.
    /// </summary>
    class SupportDialog : Form
    {
        public SupportDialog(Image logo, Image whatsappQr, Image websiteQr)
        {
            Text = "Support - EvvoLix";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(520, 440);
            Font = Theme.Ui(9);

            if (logo != null)
                Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 14, 480, 60) });
            else
                Controls.Add(new Label { Text = "EvvoLix", Font = Theme.UiBold(18), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 14, 480, 60) });
            Controls.Add(new Label { Text = "NVMe Doctor support: scan a code with your phone, or use the links below.",
                                     ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 82, 480, 22) });

            AddQr("WhatsApp support", whatsappQr, 40);
            AddQr("Website", websiteQr, 280);
            AddLink("www.vendor.example", "https://www.vendor.example", 40);
            AddLink("info@vendor.example", "mailto:info@vendor.example?subject=NVMe%20Doctor%20support", 280);

            var close = new UiButton(BtnKind.Secondary) { Text = "Close", Bounds = new Rectangle(400, 394, 100, 32) };
            close.Click += delegate { Close(); };
            Controls.Add(close);
            CancelButton = close; ActiveControl = close;
            Theme.Apply(this);

            // The caller loads the images just for this window, so they go with it.
            FormClosed += delegate
            {
                foreach (Image i in new[] { logo, whatsappQr, websiteQr }) if (i != null) i.Dispose();
            };
        }

        private void AddQr(string caption, Image qr, int x)
        {
            Controls.Add(new Label { Text = caption, Font = Theme.UiBold(9), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(x, 116, 200, 22) });
            // A white ground keeps a transparent QR code scannable on the dark window.
            if (qr != null)
                Controls.Add(new PictureBox { Image = qr, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Bounds = new Rectangle(x, 142, 200, 200) });
            else
                Controls.Add(new Label { Text = "QR code not available.\r\nUse the links below.", ForeColor = Theme.Muted, BackColor = Theme.Raised,
                                         TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(x, 142, 200, 200) });
        }

        private void AddLink(string text, string url, int x)
        {
            // Centred by position: Mono draws a centre-aligned LinkLabel's text cut off.
            var l = new LinkLabel { Text = text, AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, Cursor = Cursors.Hand, TabStop = false };
            l.LinkClicked += delegate { Company.Open(url); };
            l.Location = new Point(x + (200 - l.PreferredWidth) / 2, 354);
            Controls.Add(l);
        }
    }
}
