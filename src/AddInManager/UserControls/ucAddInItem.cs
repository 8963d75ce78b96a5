/*
 * Renders one catalog add-in as a collapsible list row. Bind stores the item and the expanded
 * flag, and ApplyState turns the item's status into badge text and colour, the caption and
 * visibility of the action button, and which description and install-date lines appear.
 * LayoutControls then positions every control by hand: right-hand controls from right to left, the
 * title in the remaining width, and the row's own height to fit its content plus a separator.
 * Clicking the arrow or the title toggles expansion, while the action and uninstall buttons only
 * raise events and leave the work to subscribers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AddInManager.Classes;
using DevExpress.Images;

namespace AddInManager.UserControls
{
    public class ucAddInItem : UserControl
    {
        private IContainer components;
        private Button btnExpand;
        private Label lblTitle;
        private Label lblDescription;
        private Label lblBadge;
        private Label lblInstalled;
        private DevExpress.XtraEditors.SimpleButton btnAction;
        private DevExpress.XtraEditors.SimpleButton btnUninstall;
        private Panel pnlSeparator;

        private AddInListItem _item;
        private bool _expanded;
        /// <summary>
        /// Guards LayoutControls against re-entry. Assigning this.Height inside it triggers another
        /// layout pass through OnLayout.
        /// </summary>
        private bool _inLayout;

        /// <summary>
        /// Each event passes this control as sender, so subscribers read Item to learn which add-in
        /// was clicked.
        /// </summary>
        public event EventHandler InstallClicked;
        public event EventHandler UpdateClicked;
        public event EventHandler UninstallClicked;

        public AddInListItem Item => _item;

        public ucAddInItem()
        {
            InitializeComponent();
            // The separator is undocked so that LayoutControls can place it at contentBottom
            // itself, instead of the framework pinning it to the bottom.
            this.pnlSeparator.Dock = DockStyle.None;

            // Icons: Download + Papierkorb
            this.btnAction.Image    = ImageResourceCache.Default.GetImage("images/actions/download_16x16.png");
            this.btnUninstall.Image = ImageResourceCache.Default.GetImage("images/edit/delete_16x16.png");
        }

        /// <summary>
        /// Binding also replaces the expanded state, so a caller that rebinds an open row must pass
        /// true to keep it open.
        /// </summary>
        public void Bind(AddInListItem item, bool expanded = false)
        {
            _item     = item;
            _expanded = expanded;
            ApplyState();
        }

        private void ApplyState()
        {
            // Without a bound item nothing changes and no layout runs.
            if (_item == null) return;

            lblTitle.Text       = _item.Titel;
            lblDescription.Text = string.IsNullOrWhiteSpace(_item.Description) ? string.Empty : _item.Description;
            // Visible only when the row is expanded and the text is non-empty. LayoutControls
            // reads this flag to decide whether to reserve room for the description.
            lblDescription.Visible = _expanded &&
                                     !string.IsNullOrWhiteSpace(lblDescription.Text);
            btnExpand.Text      = _expanded ? "▼" : "▶";

            // Papierkorb existiert nur, wenn die zugehörige DLL vorliegt
            // UND das Add-in nicht als "nicht installiert" gilt.
            btnUninstall.Visible = _item.FileExists && _item.Status != AddInStatus.NotInstalled;

            // Installationsdatum nur ausgeklappt anzeigen — aber nie für von
            // Hand eingetragene Add-ins, für die es bedeutungslos ist.
            lblInstalled.Visible = _expanded &&
                                   _item.InstalledDate.HasValue &&
                                   _item.Status != AddInStatus.Manual &&
                                   _item.Status != AddInStatus.NotInstalled;
            // The text is filled even when the label is hidden, formatted as day.month.year.
            lblInstalled.Text    = _item.InstalledDate.HasValue
                ? "Installiert: " + _item.InstalledDate.Value.ToString("dd.MM.yyyy")
                : string.Empty;

            // Any status other than the four named cases, including NotInstalled, falls to default
            // and shows the install caption with no badge.
            switch (_item.Status)
            {
                case AddInStatus.UpdateAvailable:
                    ShowBadge("Update verfügbar", Color.FromArgb(232, 140, 42));
                    ShowAction("Aktualisieren", true);
                    break;
                case AddInStatus.Current:
                    ShowBadge("Aktuell", Color.FromArgb(76, 160, 80));
                    ShowAction(null, false);
                    break;
                case AddInStatus.Manual:
                    ShowBadge("Manuell installiert", Color.FromArgb(150, 150, 150));
                    ShowAction(null, false);
                    // Manual items without a description get a placeholder shown only when
                    // expanded. This overrides the earlier Visible value, which was false for
                    // empty text.
                    if (string.IsNullOrWhiteSpace(lblDescription.Text))
                    {
                        lblDescription.Text = "Manuell hinzugefügt.";
                        lblDescription.Visible = _expanded;
                    }
                    break;
                case AddInStatus.Incompatible:
                    ShowBadge("nicht kompatibel", Color.FromArgb(176, 72, 72));
                    ShowAction(null, false);
                    break;
                default:
                    HideBadge();
                    ShowAction("Installieren", true);
                    break;
            }

            // Layout must run after all visibility flags are set, because placement and band
            // height skip hidden controls.
            LayoutControls();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            LayoutControls();
        }

        private void LayoutControls()
        {
            // Returns while the controls do not exist yet, and during a pass that is already in
            // progress.
            if (_inLayout || btnUninstall == null || lblTitle == null) return;
            _inLayout = true;

            try
            {
                // Logical pixels are scaled to the current DPI. For example, 8 becomes 12 at 144
                // DPI.
                int gap = this.LogicalToDeviceUnits(8);
                int expandLeft = this.LogicalToDeviceUnits(8);
                int sideMargin = this.LogicalToDeviceUnits(12);
                int headerPad = this.LogicalToDeviceUnits(8);
                int expandedSpacing = this.LogicalToDeviceUnits(14);
                // rightEdge walks leftwards. At 96 DPI with Width 1275 it starts at 1263; the
                // uninstall button (165 wide) gets Left 1098 and the edge moves to 1090; the
                // action button (177) gets Left 913 and the edge moves to 905; the badge (81) gets
                // Left 824 and the edge moves to 816.
                int rightEdge = this.Width - sideMargin;

                PlaceFromRight(btnUninstall, ref rightEdge, gap);
                PlaceFromRight(btnAction, ref rightEdge, gap);
                PlaceFromRight(lblBadge, ref rightEdge, gap);

                // The band is as tall as the tallest visible header control, and each of them is
                // then centred vertically within it below headerPad.
                int topBandHeight = 0;
                topBandHeight = MaxHeight(topBandHeight, btnUninstall);
                topBandHeight = MaxHeight(topBandHeight, btnAction);
                topBandHeight = MaxHeight(topBandHeight, lblBadge);
                topBandHeight = MaxHeight(topBandHeight, btnExpand);
                topBandHeight = MaxHeight(topBandHeight, lblTitle);

                CenterInBand(btnUninstall, headerPad, topBandHeight);
                CenterInBand(btnAction, headerPad, topBandHeight);
                CenterInBand(lblBadge, headerPad, topBandHeight);
                CenterInBand(btnExpand, headerPad, topBandHeight);
                CenterInBand(lblTitle, headerPad, topBandHeight);

                btnExpand.Left = expandLeft;
                lblTitle.Left = btnExpand.Right + this.LogicalToDeviceUnits(4);
                // The title fills the space up to rightEdge but is never narrower than 80 logical
                // units, even when rightEdge leaves less.
                lblTitle.Width = Math.Max(this.LogicalToDeviceUnits(80), rightEdge - lblTitle.Left);

                // Expanded lines start 4 units below the header band. For a collapsed row, the
                // content ends at the band's bottom.
                int rowTop = headerPad + topBandHeight + this.LogicalToDeviceUnits(4);
                int contentBottom = headerPad + topBandHeight;

                if (_expanded && lblDescription.Visible)
                {
                    // The description takes the title's left edge and width, so wrapped text lines
                    // up under the title.
                    int descriptionWidth = Math.Max(1, lblTitle.Width);
                    int descriptionHeight = MeasureDescriptionHeight(descriptionWidth);
                    lblDescription.SetBounds(lblTitle.Left, rowTop, descriptionWidth, descriptionHeight);
                    contentBottom = lblDescription.Bottom;
                }

                if (_expanded && lblInstalled.Visible)
                {
                    int installedTop = rowTop;
                    // The install date sits under the badge when the badge is shown, otherwise at
                    // rightEdge. It runs to the right margin with at least 80 units of width.
                    int installedLeft = lblBadge.Visible ? lblBadge.Left : rightEdge;
                    int installedWidth = Math.Max(this.LogicalToDeviceUnits(80), this.Width - sideMargin - installedLeft);
                    lblInstalled.SetBounds(installedLeft, installedTop, installedWidth, lblInstalled.Height);
                    // Taking the maximum lets the taller of the description and the date column
                    // decide the row height.
                    contentBottom = Math.Max(contentBottom, lblInstalled.Bottom);
                }

                contentBottom += expandedSpacing;

                // Collapsed at 96 DPI with a 43-high band: contentBottom is 8 + 43 + 14 = 65, and
                // a 2-pixel separator makes the row 67 high.
                int separatorHeight = Math.Max(1, pnlSeparator.Height);
                int totalHeight = contentBottom + separatorHeight;
                pnlSeparator.SetBounds(0, contentBottom, this.Width, separatorHeight);

                // Assigning only on a change avoids triggering a needless extra layout pass.
                if (this.Height != totalHeight)
                    this.Height = totalHeight;
            }
            finally
            {
                // The guard is cleared in finally, so an exception during measuring cannot block
                // later layouts.
                _inLayout = false;
            }
        }

        /// <summary>
        /// Scales logical pixels by the control's DPI. Mono's WinForms has no
        /// Control.LogicalToDeviceUnits, so the row supplies it for LayoutControls.
        /// </summary>
        private new int LogicalToDeviceUnits(int value)
        {
            using (Graphics graphics = CreateGraphics())
            {
                return (int)Math.Round(value * graphics.DpiX / 96f);
            }
        }

        /// <summary>
        /// Width is fixed and height unbounded, so WordBreak wraps the text to its natural height.
        /// The result is at least one font line, plus 2 units.
        /// </summary>
        private int MeasureDescriptionHeight(int width)
        {
            Size proposed = new Size(Math.Max(1, width), int.MaxValue);
            TextFormatFlags flags =
                TextFormatFlags.TextBoxControl |
                TextFormatFlags.WordBreak |
                TextFormatFlags.NoPadding;
            int measuredHeight = TextRenderer.MeasureText(lblDescription.Text, lblDescription.Font, proposed, flags).Height;
            int reservedHeight = lblDescription.Font.Height;
            return Math.Max(measuredHeight, reservedHeight) + this.LogicalToDeviceUnits(2);
        }

        private static void PlaceFromRight(Control control, ref int right, int gap)
        {
            // A hidden control is skipped and leaves right unchanged, so the visible controls
            // close up without a gap.
            if (!control.Visible) return;
            control.Left = right - control.Width;
            right = control.Left - gap;
        }

        private static int MaxHeight(int current, Control control)
        {
            if (!control.Visible) return current;
            return Math.Max(current, control.Height);
        }

        private static void CenterInBand(Control control, int headerPad, int headerHeight)
        {
            if (!control.Visible) return;
            // Integer division rounds down. A control taller than the band is clamped to sit at
            // headerPad.
            control.Top = headerPad + Math.Max(0, (headerHeight - control.Height) / 2);
        }

        private void ShowBadge(string text, Color backColor)
        {
            lblBadge.Text      = text;
            lblBadge.BackColor = backColor;
            lblBadge.Visible   = true;
        }

        private void HideBadge()
        {
            lblBadge.Visible = false;
        }

        private void ShowAction(string caption, bool visible)
        {
            // A null caption becomes an empty string.
            btnAction.Text    = caption ?? string.Empty;
            btnAction.Visible = visible;
        }

        private void ToggleExpanded()
        {
            _expanded = !_expanded;
            ApplyState();
        }

        private void btnExpand_Click(object sender, EventArgs e)
        {
            ToggleExpanded();
        }

        private void lblTitle_Click(object sender, EventArgs e)
        {
            ToggleExpanded();
        }

        private void btnAction_Click(object sender, EventArgs e)
        {
            if (_item == null) return;

            // Only UpdateAvailable and NotInstalled raise an event. Under any other status this
            // click does nothing.
            if (_item.Status == AddInStatus.UpdateAvailable)
            {
                if (UpdateClicked != null)
                    UpdateClicked(this, EventArgs.Empty);
            }
            else if (_item.Status == AddInStatus.NotInstalled)
            {
                if (InstallClicked != null)
                    InstallClicked(this, EventArgs.Empty);
            }
        }

        private void btnUninstall_Click(object sender, EventArgs e)
        {
            // Raised regardless of status. Only the button's visibility, set in ApplyState, limits
            // when this can happen.
            if (UninstallClicked != null)
                UninstallClicked(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnExpand = new System.Windows.Forms.Button();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblDescription = new System.Windows.Forms.Label();
            this.lblBadge = new System.Windows.Forms.Label();
            this.lblInstalled = new System.Windows.Forms.Label();
            this.btnAction = new DevExpress.XtraEditors.SimpleButton();
            this.btnUninstall = new DevExpress.XtraEditors.SimpleButton();
            this.pnlSeparator = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            //
            // btnExpand
            //
            this.btnExpand.FlatAppearance.BorderSize = 0;
            this.btnExpand.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnExpand.Font = new System.Drawing.Font("Segoe UI", 8F);
            this.btnExpand.Location = new System.Drawing.Point(12, 25);
            this.btnExpand.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnExpand.Name = "btnExpand";
            this.btnExpand.Size = new System.Drawing.Size(36, 37);
            this.btnExpand.TabIndex = 0;
            this.btnExpand.Text = "▶";
            this.btnExpand.UseVisualStyleBackColor = true;
            this.btnExpand.Click += new System.EventHandler(this.btnExpand_Click);
            //
            // lblTitle
            //
            this.lblTitle.AutoEllipsis = true;
            this.lblTitle.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(54, 22);
            this.lblTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(375, 34);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "Titel";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblTitle.Click += new System.EventHandler(this.lblTitle_Click);
            //
            // lblDescription
            //
            this.lblDescription.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Italic);
            this.lblDescription.ForeColor = System.Drawing.Color.DimGray;
            this.lblDescription.Location = new System.Drawing.Point(54, 62);
            this.lblDescription.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(375, 65);
            this.lblDescription.TabIndex = 2;
            this.lblDescription.Text = "Beschreibung";
            //
            // lblBadge
            //
            this.lblBadge.AutoSize = true;
            this.lblBadge.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.lblBadge.ForeColor = System.Drawing.Color.White;
            this.lblBadge.Location = new System.Drawing.Point(615, 25);
            this.lblBadge.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblBadge.Name = "lblBadge";
            this.lblBadge.Padding = new System.Windows.Forms.Padding(12, 5, 12, 5);
            this.lblBadge.Size = new System.Drawing.Size(81, 31);
            this.lblBadge.TabIndex = 3;
            this.lblBadge.Text = "Status";
            this.lblBadge.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // lblInstalled
            //
            this.lblInstalled.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Italic);
            this.lblInstalled.ForeColor = System.Drawing.Color.Gray;
            this.lblInstalled.Location = new System.Drawing.Point(615, 65);
            this.lblInstalled.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblInstalled.Name = "lblInstalled";
            this.lblInstalled.Size = new System.Drawing.Size(225, 28);
            this.lblInstalled.TabIndex = 4;
            this.lblInstalled.Text = "Installiert:";
            //
            // btnAction
            //
            this.btnAction.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 212);
            this.btnAction.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnAction.Appearance.Options.UseBackColor = true;
            this.btnAction.Appearance.Options.UseForeColor = true;
            this.btnAction.Location = new System.Drawing.Point(819, 18);
            this.btnAction.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.btnAction.LookAndFeel.UseDefaultLookAndFeel = false;
            this.btnAction.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnAction.Name = "btnAction";
            this.btnAction.Size = new System.Drawing.Size(177, 43);
            this.btnAction.TabIndex = 5;
            this.btnAction.Text = "Installieren";
            this.btnAction.Click += new System.EventHandler(this.btnAction_Click);
            //
            // btnUninstall
            //
            this.btnUninstall.Location = new System.Drawing.Point(1056, 18);
            this.btnUninstall.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnUninstall.Name = "btnUninstall";
            this.btnUninstall.Size = new System.Drawing.Size(165, 43);
            this.btnUninstall.TabIndex = 7;
            this.btnUninstall.Text = "Deinstallieren";
            this.btnUninstall.Click += new System.EventHandler(this.btnUninstall_Click);
            //
            // pnlSeparator
            //
            this.pnlSeparator.BackColor = System.Drawing.Color.Gainsboro;
            this.pnlSeparator.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlSeparator.Location = new System.Drawing.Point(0, 87);
            this.pnlSeparator.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.pnlSeparator.Name = "pnlSeparator";
            this.pnlSeparator.Size = new System.Drawing.Size(1275, 2);
            this.pnlSeparator.TabIndex = 8;
            //
            // ucAddInItem
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.pnlSeparator);
            this.Controls.Add(this.btnUninstall);
            this.Controls.Add(this.btnAction);
            this.Controls.Add(this.lblInstalled);
            this.Controls.Add(this.lblBadge);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.btnExpand);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "ucAddInItem";
            this.Size = new System.Drawing.Size(1275, 89);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
