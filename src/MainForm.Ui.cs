/*
 * Builds the whole window in code. It has a header with logo, title, elevation badge and licence
 * chip, grouped action buttons, and the disk list above a split of activity log and surface map. A
 * status bar at the bottom holds the status text, progress bar, time label and support links. Each
 * button is wired to one start method with the mode it runs. The fields other parts of the form
 * use (list, log, map, bar, status, timeLbl, cbPeriod and the buttons) are assigned here. Sizing
 * that needs the real window waits for the Shown event, and images from embedded resources may
 * come back null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace NvmeDoctor
{
    /// <summary>
    /// NVMe Doctor - professional window.
    /// Diagnoses, fixes and repairs M.2 / NVMe / SATA SSD cards, and guarantees that the
    /// system disk is never modified by any action.
    /// </summary>
    public partial class MainForm
    {
        #region Construction

        /// <summary>
        /// Every action button is made here with its text, kind, an 8-pixel gap on the right, click
        /// handler and tooltip.
        /// </summary>
        private UiButton Mk(string text, BtnKind kind, string tip, EventHandler click)
        {
            var b = new UiButton(kind);
            b.Text = text;
            b.Margin = new Padding(0, 0, 8, 0);
            b.Click += click;
            tips.SetToolTip(b, tip);
            return b;
        }

        private static Label Legend(string text, Color c)
        {
            // A square glyph in the given colour, followed by the text, serves as one legend
            // entry.
            return new Label { Text = "■ " + text, AutoSize = true, ForeColor = c,
                               Font = Theme.Ui(8.5f), Margin = new Padding(0, 0, 18, 0) };
        }

        private void BuildUi()
        {
            // ---- Window icon (application + taskbar) ------------------------------------
            try { using (System.IO.Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico")) if (s != null) Icon = new Icon(s); } catch { }

            // ---- Header bar ------------------------------------------------------------
            var head = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Header };
            // Draws a one-pixel border along the bottom edge of the header.
            head.Paint += delegate (object s, PaintEventArgs e)
            { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1); };

            // Three columns: a fixed 74 px for the logo, the title block taking the rest, and the
            // right block sized to its content.
            var headGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 0, 20, 0), BackColor = Theme.Header };
            headGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            headGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // LoadImage can return null, and the picture box then stays empty.
            var logo = new PictureBox { Image = LoadImage("nvmedoctor-logo.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(56, 56), Anchor = AnchorStyles.Left };

            var titles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Anchor = AnchorStyles.Left, BackColor = Theme.Header };
            var title = new Label { Text = "NVMe Doctor", ForeColor = Theme.Fg, Font = new Font("Segoe UI Semibold", 18), AutoSize = true, Margin = new Padding(0) };
            var subtitle = new Label { Text = "Diagnostics, recovery and repair for M.2 / NVMe / SATA SSD cards   |   System disk: read-only checks only",
                                       ForeColor = Theme.Muted, Font = Theme.Ui(9), AutoSize = true, Margin = new Padding(2, 0, 0, 0) };
            titles.Controls.Add(title); titles.Controls.Add(subtitle);

            // Elevation is read once while the window is built; the badge and the first status
            // text both use it.
            bool isAdmin = IsAdmin();
            var badge = new Label { Text = isAdmin ? "ADMINISTRATOR" : "NOT ELEVATED", AutoSize = true,
                Padding = new Padding(10, 4, 10, 4), Font = Theme.UiBold(8),
                BackColor = isAdmin ? Color.FromArgb(20, 83, 45) : Color.FromArgb(69, 10, 10),
                ForeColor = isAdmin ? Theme.Green : Theme.RedText,
                Anchor = AnchorStyles.Right };
            headGrid.Controls.Add(logo, 0, 0);
            headGrid.Controls.Add(titles, 1, 0);

            // Pro / Lite indicator (click opens the activation window).
            licChip = new Label { AutoSize = true, Padding = new Padding(10, 4, 10, 4), Font = Theme.UiBold(8),
                                  Cursor = Cursors.Hand, Margin = new Padding(0, 0, 8, 0) };
            // Clicking the chip opens activation. ApplyLicenseUi, called by ShowActivation and by
            // the constructor, sets the chip's text and colours.
            licChip.Click += delegate { ShowActivation(); };

            badge.Margin = new Padding(0);
            // The chip and badge sit side by side at the right edge, sized to their content.
            var headRight = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Anchor = AnchorStyles.Right, BackColor = Theme.Header };
            headRight.Controls.Add(licChip);
            headRight.Controls.Add(badge);
            headGrid.Controls.Add(headRight, 2, 0);
            head.Controls.Add(headGrid);

            // ---- Action area: black tool buttons, grouped by function ------------------
            bDiag    = Mk("Diagnose Card", BtnKind.Primary, "Full automatic diagnosis: identity, health, scan, history and a plain verdict.", delegate { Start(Mode.Diagnose, false); });
            bLoc     = Mk("Fault Locator", BtnKind.Secondary, "Shows WHERE the fault is: connection, power, controller, mapping table or flash. Needs one selected card.", delegate { Start(Mode.Locate, false); });
            bInfo    = Mk("Card Info", BtnKind.Secondary, "Real brand, vendor ID, serial, firmware and capacity.", delegate { Start(Mode.Info, false); });
            bHealth  = Mk("Health Check", BtnKind.Secondary, "SMART health: wear, spare, errors, temperature.", delegate { Start(Mode.Health, false); });
            // Drop Events passes allCards true, but Start collects no disks for that mode.
            bEvents  = Mk("Drop Events", BtnKind.Secondary, "Windows log: drives that vanished, reset or logged bad blocks, for the chosen period. While the app is open new events are also reported live.", delegate { Start(Mode.Events, true); });
            cbPeriod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Raised, ForeColor = Theme.Fg, Font = Theme.Ui(9), Width = 140, Margin = new Padding(2, 5, 8, 0) };
            // The item order matters: PeriodStart maps indexes 1-3 to one hour, 24 hours and 30
            // days, and index 0 to the time the form was created.
            cbPeriod.Items.AddRange(new object[] { "Since app opened", "Last hour", "Last 24 hours", "Last 30 days" });
            cbPeriod.SelectedIndex = 0;
            tips.SetToolTip(cbPeriod, "Period used by Drop Events. 'Since app opened' shows only what happens while you test, which avoids confusion with older cards.");

            bQuick   = Mk("Quick Scan", BtnKind.Secondary, "Read-only sampling of the surface.", delegate { Start(Mode.Quick, false); });
            bFull    = Mk("Full Scan", BtnKind.Secondary, "Read-only scan of the whole card (slow).", delegate { Start(Mode.Full, false); });
            bAll     = Mk("Test All Cards", BtnKind.Secondary, "Health plus quick scan for every connected card.", delegate { Start(Mode.All, true); });

            bRecNames= Mk("Smart Recover", BtnKind.Secondary, "Recover files with original names and folders (NTFS, exFAT, FAT32).", delegate { StartRecoverMode(true); });
            bRecover = Mk("Deep Recover", BtnKind.Secondary, "Recover photos, documents and videos by content (no names).", delegate { StartRecover(); });

            bTrim    = Mk("Trim", BtnKind.Secondary, "Run TRIM to restore SSD speed. Safe, keeps data.", delegate { Start(Mode.Trim, false); });
            bRepair  = Mk("Repair Attempt", BtnKind.Danger, "For cards with bad sectors: writes every sector so the card moves bad blocks to spare flash, then scans and reports before / after. ERASES the card.", delegate { StartDestructive(Mode.Repair); });
            bFormat  = Mk("Format Card", BtnKind.Danger, "ERASES the card, then partitions and formats it.", delegate { StartDestructive(Mode.Format); });
            bCap     = Mk("Capacity Test", BtnKind.Danger, "ERASES the card; writes and verifies data to detect fake capacity.", delegate { StartDestructive(Mode.CapTest); });
            bPersist = Mk("Persistence Test", BtnKind.Danger, "Two-step test: do written changes survive a power cycle? Finds cards whose old partitions come back after restart. ERASES the card in step 1.", delegate { StartPersist(); });
            bPart    = Mk("Partitions", BtnKind.Danger, "Partition Manager: view, create (size, file system, label) or delete a single partition. Create keeps the other partitions; delete erases that partition.", delegate { StartPartitions(); });

            bRefresh = Mk("Refresh List", BtnKind.Secondary, "Re-read the connected drives.", delegate { LoadDisks(); });
            bSave    = Mk("Save Report", BtnKind.Secondary, "Save the activity log as a text report.", SaveReport);
            // Stop starts disabled; SetBusy enables it only while a task runs.
            bStop    = Mk("Stop", BtnKind.Danger, "Stop the running task now.", delegate { StopTask(); });
            bStop.Enabled = false;

            var actions = new ToolGrid { Dock = DockStyle.Top, Padding = new Padding(20, 12, 20, 2) };
            bAct = Mk("Activate Pro", BtnKind.Secondary, "Activate NVMe Doctor Pro with a license key (Machine ID is shown there).", delegate { ShowActivation(); });
            // Each group takes its title and controls in display order. The period combo sits
            // beside Drop Events because only that task reads it.
            actions.AddGroup("ANALYZE", new Control[] { bDiag, bLoc, bInfo, bHealth, bEvents, cbPeriod });
            actions.AddGroup("SCAN", new Control[] { bQuick, bFull, bAll });
            actions.AddGroup("RECOVER", new Control[] { bRecNames, bRecover });
            actions.AddGroup("REPAIR", new Control[] { bTrim, bRepair, bPart, bFormat, bCap, bPersist });
            actions.AddGroup("SESSION", new Control[] { bRefresh, bSave, bAct, bStop });

            // ---- Disk list (card) ------------------------------------------------------
            list = new DarkList();
            list.Dock = DockStyle.Fill;
            // Column order fixes the indexes SetRow and SetTip use: 5 Health, 6 Scan, 7 Details.
            list.Columns.Add("Disk", 56);
            list.Columns.Add("Model", 250);
            list.Columns.Add("Size", 76);
            list.Columns.Add("Bus", 64);
            list.Columns.Add("State", 90);
            list.Columns.Add("Health", 124);
            list.Columns.Add("Scan", 100);
            list.Columns.Add("Details", 400);
            var diskCard = new CardPanel("Connected drives"); diskCard.Dock = DockStyle.Fill;
            diskCard.Controls.Add(list);

            // ---- Console area (card) ---------------------------------------------------
            log = new RichTextBox();
            log.Dock = DockStyle.Fill;
            log.ReadOnly = true; log.BorderStyle = BorderStyle.None; log.BackColor = Theme.Console; log.ForeColor = Theme.Fg;
            // A monospaced font keeps the padded count and speed columns of the log lines aligned.
            log.Font = new Font("Consolas", 9.5f);
            var logWrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Console, Padding = new Padding(14, 10, 8, 8) };
            logWrap.Controls.Add(log);
            var logCard = new CardPanel("Activity log"); logCard.Dock = DockStyle.Fill;
            logCard.Controls.Add(logWrap);

            // The log and the surface map sit side by side; the splitter between them sets their widths.
            map = new MapPanel();
            map.Dock = DockStyle.Fill;
            var mapWrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Console, Padding = new Padding(10) };
            mapWrap.Controls.Add(map);
            var legend = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(14, 8, 0, 0),
                                               BackColor = Theme.Console };
            // Legend entries for the surface map's colours. Problem and rewritten cells come from
            // the -1 and -2 speed codes the worker sends.
            legend.Controls.Add(Legend("Fine", Theme.Green));
            legend.Controls.Add(Legend("Slow", Theme.Amber));
            legend.Controls.Add(Legend("Problem (outlined)", Theme.RedText));
            legend.Controls.Add(Legend("Rewritten, recheck", Color.FromArgb(60,150,230)));
            legend.Controls.Add(Legend("Pending", Theme.Muted));
            var mapCard = new CardPanel("Surface map"); mapCard.Dock = DockStyle.Fill;
            mapCard.Controls.Add(mapWrap); mapCard.Controls.Add(legend);
            // Vertical orientation puts the log on the left and the map on the right. The split
            // ratio is set in Shown.
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 14, BackColor = Theme.Bg };
            split.Panel1.BackColor = Theme.Bg; split.Panel2.BackColor = Theme.Bg;
            split.Panel1.Controls.Add(logCard); split.Panel2.Controls.Add(mapCard);

            var middle = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(20, 4, 20, 16) };
            // List (top) over the log/map (bottom), with a draggable splitter between them.
            main = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 12, BackColor = Theme.Bg };
            main.Panel1.BackColor = Theme.Bg; main.Panel2.BackColor = Theme.Bg;
            main.Panel1.Controls.Add(diskCard); main.Panel2.Controls.Add(split);
            middle.Controls.Add(main);

            // ---- Status bar ------------------------------------------------------------
            var foot = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Theme.Console };
            foot.Paint += delegate (object s, PaintEventArgs e)
            { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, foot.Width, 0); };
            var footSplit = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 0, 20, 0), BackColor = Theme.Console };
            footSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500));
            footSplit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // When the process is not elevated, the status starts in red with a warning, since raw
            // disk access and diskpart need administrator rights.
            status = new Label { AutoEllipsis = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, Height = 22,
                TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Ui(9),
                ForeColor = isAdmin ? Theme.Muted : Theme.RedText,
                Text = isAdmin ? "Ready" : "Not running as Administrator: scans and format will fail. Close and start the app as administrator." };

            // The progress bar stretches with its column and starts empty; SetBusy switches it to
            // indeterminate when a task starts.
            bar = new SlimProgress();
            bar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            bar.Height = 10;
            bar.Margin = new Padding(12, 0, 28, 0);

            timeLbl = new Label { AutoSize = false, Height = 20, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(12, 6, 28, 0),
                                  Font = new Font("Consolas", 8.5f), ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Text = "No task running" };
            // One column holds the bar above the time label, in the footer's fixed 500 px middle
            // column.
            var midCol = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Console };
            midCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            midCol.Controls.Add(bar, 0, 0);
            midCol.Controls.Add(timeLbl, 0, 1);

            // Right block: the maker's statement, its logo and the contact links side by side.
            var byLabel = new Label { Text = "Developed by", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Ui(8.5f), Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 10, 0) };
            var brandImg = LoadImage("logo-full.png");
            PictureBox brandLink = null;
            // Without the brand image, the text label carries the whole credit line and no
            // clickable picture is added.
            if (brandImg != null)
            {
                brandLink = new PictureBox { Image = brandImg, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(142, 40), Anchor = AnchorStyles.Left, Margin = new Padding(0), Cursor = Cursors.Hand };
                brandLink.Click += delegate { ShowSupport(); };
                tips.SetToolTip(brandLink, "EvvoLix: website, email and WhatsApp support (QR codes)");
            }
            else byLabel.Text = "Developed by EvvoLix";
            var links = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left, Margin = new Padding(16, 0, 0, 0), BackColor = Theme.Console };
            var linkWeb = new LinkLabel { Text = "www.vendor.example" };
            var linkMail = new LinkLabel { Text = "info@vendor.example" };
            var linkWa = new LinkLabel { Text = "WhatsApp support (QR)" };
            // Shared look for the three links: same font and colours, underline on hover, hand
            // cursor.
            foreach (var l in new[] { linkWeb, linkMail, linkWa })
            {
                l.AutoSize = true;
                l.Font = Theme.Ui(8.5f); l.LinkColor = Theme.Blue; l.ActiveLinkColor = Theme.AccentHover;
                l.VisitedLinkColor = Theme.Blue; l.LinkBehavior = LinkBehavior.HoverUnderline; l.BackColor = Theme.Console;
                l.Anchor = AnchorStyles.Left; l.Margin = new Padding(0, 1, 0, 1);
                l.Cursor = Cursors.Hand;
            }
            linkWeb.Click += delegate { Company.Open("https://www.vendor.example"); };
            linkMail.Click += delegate { Company.Open("mailto:info@vendor.example?subject=NVMe%20Doctor%20support"); };
            linkWa.Click += delegate { ShowSupport(); };
            tips.SetToolTip(linkWeb, "Open the EvvoLix website");
            tips.SetToolTip(linkMail, "Write an email to EvvoLix");
            tips.SetToolTip(linkWa, "Scan the QR code to chat with EvvoLix support on WhatsApp");
            links.Controls.Add(linkWeb, 0, 0);
            links.Controls.Add(linkMail, 0, 1);
            links.Controls.Add(linkWa, 0, 2);
            var footRight = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Right, BackColor = Theme.Console };
            for (int ci = 0; ci < 3; ci++) footRight.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footRight.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footRight.Controls.Add(byLabel, 0, 0);
            if (brandLink != null) footRight.Controls.Add(brandLink, 1, 0);
            footRight.Controls.Add(links, 2, 0);

            footSplit.Controls.Add(status, 0, 0);
            footSplit.Controls.Add(midCol, 1, 0);
            footSplit.Controls.Add(footRight, 2, 0);
            foot.Controls.Add(footSplit);

            // Docking order: the middle area fills whatever the header, the action buttons
            // and the status bar leave.
            this.Controls.Add(middle);
            this.Controls.Add(foot);
            this.Controls.Add(actions);
            // Controls added later dock first, so head takes the top edge, actions sits under it,
            // and foot is at the bottom before middle fills the rest.
            this.Controls.Add(head);
            // Once the window exists, fit it to the screen and lay the splits out.
            Shown += delegate
            {
                // If the 1280x880 starting size is larger than the screen's working area, the
                // window is shrunk to fit and centred in it.
                var a = Screen.FromControl(this).WorkingArea;
                if (Height > a.Height || Width > a.Width)
                {
                    Size = new Size(Math.Min(Width, a.Width), Math.Min(Height, a.Height));
                    Location = new Point(a.Left + (a.Width - Width) / 2, a.Top + (a.Height - Height) / 2);
                }
                // The log gets 60% of the lower width. SplitterDistance throws when a value does
                // not fit, hence the empty catch.
                try { split.SplitterDistance = (int)(split.Width * 0.60); } catch { }
                try
                {
                    // Always give the top area its full readable height; the window is sized to fit.
                    main.Panel1MinSize = 110;
                    main.Panel2MinSize = 150;
                    // The top area gets at least 185 px, or 34% of the split's height when that is
                    // larger, e.g. 238 px for a split 700 px tall.
                    main.SplitterDistance = Math.Max(185, (int)(main.Height * 0.34));
                }
                catch { }
                list.FitLast();
            };
        }

        /// <summary>
        /// The support dialog receives three images, any of which may be null when the resource is
        /// missing.
        /// </summary>
        private void ShowSupport()
        {
            using (var d = new SupportDialog(LoadImage("logo-full.png"), LoadImage("qr-whatsapp.png"), LoadImage("qr-website.png")))
                d.ShowDialog(this);
        }

        /// <summary>
        /// Returns null when the resource is absent or cannot be decoded.
        /// </summary>
        private static Image LoadImage(string name)
        {
            try
            {
                // A bitmap read from a stream needs that stream for as long as it lives, so a copy
                // is returned.
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream(name))
                    if (s != null) using (var img = Image.FromStream(s)) return new Bitmap(img);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Any failure reading the current identity counts as not elevated.
        /// </summary>
        private static bool IsAdmin()
        {
            try
            {
                var pr = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return pr.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
        #endregion
    }
}
