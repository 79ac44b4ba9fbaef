/*
 * Builds a borderless, always-on-top dark window showing a QR code that encodes this machine's
 * local IP address and the configured HTTP port as a small JSON object, with a localized title and
 * a close button. Clicking either the QR image or the button asks PluginButtons to close the form.
 * RefreshLocalization re-reads both texts and moves itself onto the UI thread when it is called
 * from another thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    internal class QrSettingsForm : XtraForm
    {
        private const int FORM_WIDTH = 400;
        private const int FORM_HEIGHT = 500;

        private const int BARCODE_WIDTH = 300;
        private const int BARCODE_HEIGHT = 300;

        private DevExpress.XtraEditors.LabelControl labelControl;
        private DevExpress.XtraEditors.SimpleButton closeButton;
        private PictureBox pictureBoxQr;
        private const string defaultFontFamily = "Arial";

        private PluginButtons pluginButtons;

        private TranslationService l10n;

        public QrSettingsForm(PluginButtons pluginButtons, TranslationService l10n)
        {
            // l10n must be set before InitializeComponent, because that method reads the label and
            // button texts from it.
            this.l10n = l10n;
            this.pluginButtons = pluginButtons;
            InitializeComponent();
            LookAndFeel.UseDefaultLookAndFeel = false;
            LookAndFeel.SkinName = "DevExpress Dark Style";
        }

        public void InitializeComponent()
        {
            this.MinimumSize = new Size(FORM_WIDTH, FORM_HEIGHT);
            ClientSize = new Size(FORM_WIDTH, FORM_HEIGHT);

            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.labelControl = new DevExpress.XtraEditors.LabelControl();

            // LABEL

            this.labelControl.Appearance.Font = new Font(defaultFontFamily, 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.labelControl.Appearance.Options.UseFont = true;
            this.labelControl.Appearance.Options.UseTextOptions = true;
            this.labelControl.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            // 
            // labelControl
            // 
            this.labelControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelControl.BackColor = Color.Black;
            this.labelControl.Location = new System.Drawing.Point(0, 0);
            this.labelControl.Padding = new Padding(20, 20, 20, 20);
            this.labelControl.Name = "labelControl1";
            this.labelControl.Size = new System.Drawing.Size(FORM_WIDTH, 39);
            this.labelControl.TabIndex = 0;
            this.labelControl.Width = FORM_WIDTH;
            this.labelControl.Text = l10n.GetString("window-qr-title", TranslationService.Args("plugin", "SmartKitchen for Syrve"), null);

            this.closeButton = new SimpleButton();
            this.closeButton.Text = l10n.GetString("window-qr-close", null, null);
            this.closeButton.Location = new Point(0, 350);
            this.closeButton.Size = new Size(300, 50);
            this.closeButton.Font = new Font(defaultFontFamily, 14F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.closeButton.Cursor = Cursors.Hand;
            this.closeButton.ForeColor = Color.White;
            this.closeButton.BackColor = Color.Black;
            this.closeButton.Click += new EventHandler(this.QrClick);

            this.pictureBoxQr = new PictureBox();
            this.pictureBoxQr.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pictureBoxQr.Size = new Size(BARCODE_WIDTH, BARCODE_HEIGHT);
            this.pictureBoxQr.Image = getQRImage();
            this.pictureBoxQr.Location = new Point(0, 50);
            this.pictureBoxQr.Click += new EventHandler(this.QrClick);

            // The label fills the form, so it is added last to lie behind the QR code and the button.
            this.Controls.Add(this.pictureBoxQr);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.labelControl);

            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.FormBorderEffect = FormBorderEffect.Shadow;

            this.StartPosition = FormStartPosition.CenterParent;

            setVisible(true);

            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Both the picture box and the button route here, and closing is left to PluginButtons
        /// rather than done by the form itself.
        /// </summary>
        private void QrClick(Object sender, EventArgs e)
        {
            this.pluginButtons.CloseSettingsForm();
        }
        

        public void RefreshLocalization()
        {
            if (IsDisposed)
            {
                return;
            }

            // Off the UI thread the call is queued with BeginInvoke and returns. An
            // InvalidOperationException, which can occur when the window handle does not exist, is
            // swallowed so that the refresh is simply skipped.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(RefreshLocalization));
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            if (this.labelControl != null)
            {
                this.labelControl.Text = l10n.GetString(
                    "window-qr-title",
                    TranslationService.Args("plugin", "SmartKitchen for Syrve"),
                    null);
            }

            if (this.closeButton != null)
            {
                this.closeButton.Text = l10n.GetString("window-qr-close", null, null);
            }
        }

        private Image getQRImage()
        {
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.QR_CODE;
            writer.Options = new EncodingOptions()
            {
                Width = BARCODE_WIDTH,
                Height = BARCODE_HEIGHT,
                PureBarcode = true
            };
            writer.Renderer = new BitmapRenderer()
            {
                Foreground = Color.Black,
            };

            // Copied into a 32-bit bitmap: Mono's PictureBox draws nothing for the 24-bit one that
            // BitmapRenderer makes.
            return new Bitmap(writer.Write(String.Format("{{\"ip\":\"{0}\", \"port\": {1}}}", SmartKitchenScreenPlugin.GetLocalIPAddress(), Properties.Settings.Default.HTTP_PORT)));
        }

        public void setVisible(bool state)
        {
            // TopLevel and TopMost always share one value, so passing false also makes the form
            // non-top-level.
            this.TopLevel = this.TopMost = state;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Top-most is applied again after the form is shown, and the form is raised so it is
            // not left behind other windows.
            this.setVisible(true);
            this.BringToFront();
        }
    }
}
