// Stand-in for the DevExpress WinForms controls (not the vendor's code): plain WinForms controls
// that hold the few DevExpress options the plug-in sets and apply the label's font and alignment.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;

namespace DevExpress.Utils
{
    public enum HorzAlignment
    {
        Default,
        Near,
        Center,
        Far
    }

    public sealed class AppearanceObject
    {
        public Font Font { get; set; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; } = new TextOptions();
    }

    public sealed class AppearanceOptions
    {
        public bool UseFont { get; set; }
        public bool UseTextOptions { get; set; }
    }

    public sealed class TextOptions
    {
        public HorzAlignment HAlignment { get; set; }
    }
}

namespace DevExpress.LookAndFeel
{
    public sealed class UserLookAndFeel
    {
        public bool UseDefaultLookAndFeel { get; set; } = true;
        public string SkinName { get; set; }
    }
}

namespace DevExpress.XtraEditors
{
    public enum FormBorderEffect
    {
        Default,
        None,
        Shadow,
        Glow
    }

    public class XtraForm : Form
    {
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public FormBorderEffect FormBorderEffect { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            // A dark skin draws light text, which the controls that set no colour of their own inherit.
            if (!LookAndFeel.UseDefaultLookAndFeel && LookAndFeel.SkinName?.Contains("Dark") == true)
            {
                ForeColor = Color.White;
            }

            base.OnLoad(e);
        }
    }

    public class SimpleButton : Button
    {
    }

    public class LabelControl : Label
    {
        public LabelControl()
        {
            // The label sizes itself to its text and padding, so a padded title is not cut off.
            AutoSize = true;
        }

        public AppearanceObject Appearance { get; } = new AppearanceObject();

        protected override void OnCreateControl()
        {
            if (Appearance.Options.UseFont && Appearance.Font != null)
            {
                Font = Appearance.Font;
            }

            if (Appearance.Options.UseTextOptions)
            {
                TextAlign = Appearance.TextOptions.HAlignment == HorzAlignment.Center ? ContentAlignment.TopCenter
                    : Appearance.TextOptions.HAlignment == HorzAlignment.Far ? ContentAlignment.TopRight
                    : ContentAlignment.TopLeft;
            }

            base.OnCreateControl();
        }
    }
}
