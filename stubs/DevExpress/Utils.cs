/*
 * Stand-in for the DevExpress WinForms suite (not the real library): the shared enums, the button
 * appearance and look-and-feel objects, the icon cache and the wait form, with only the members
 * the add-in manager calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        True,
        False,
        Default
    }

    public class AppearanceOptions
    {
        private readonly Action mChanged;
        private bool mUseBackColor;
        private bool mUseForeColor;

        internal AppearanceOptions(Action changed)
        {
            mChanged = changed;
        }

        public bool UseBackColor
        {
            get { return mUseBackColor; }
            set { mUseBackColor = value; mChanged(); }
        }

        public bool UseForeColor
        {
            get { return mUseForeColor; }
            set { mUseForeColor = value; mChanged(); }
        }
    }

    public class AppearanceObject
    {
        private readonly Action mChanged;
        private Color mBackColor;
        private Color mForeColor;

        internal AppearanceObject(Action changed)
        {
            mChanged = changed;
            Options = new AppearanceOptions(changed);
        }

        public AppearanceOptions Options { get; }

        public Color BackColor
        {
            get { return mBackColor; }
            set { mBackColor = value; mChanged(); }
        }

        public Color ForeColor
        {
            get { return mForeColor; }
            set { mForeColor = value; mChanged(); }
        }
    }
}

namespace DevExpress.LookAndFeel
{
    public enum LookAndFeelStyle
    {
        Flat,
        UltraFlat,
        Style3D,
        Office2003,
        Skin
    }

    public class UserLookAndFeel
    {
        private readonly Action mChanged;
        private LookAndFeelStyle mStyle = LookAndFeelStyle.Skin;

        internal UserLookAndFeel(Action changed)
        {
            mChanged = changed;
        }

        public LookAndFeelStyle Style
        {
            get { return mStyle; }
            set { mStyle = value; mChanged(); }
        }

        public bool UseDefaultLookAndFeel { get; set; } = true;
    }
}

namespace DevExpress.XtraEditors
{
    using DevExpress.LookAndFeel;
    using DevExpress.Utils;

    /// <summary>
    /// A Button whose Appearance colours apply once their Use* option is set.
    /// </summary>
    public class SimpleButton : Button
    {
        public SimpleButton()
        {
            Appearance = new AppearanceObject(ApplyLook);
            LookAndFeel = new UserLookAndFeel(ApplyLook);
            TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        public AppearanceObject Appearance { get; }

        public UserLookAndFeel LookAndFeel { get; }

        private void ApplyLook()
        {
            if (Appearance.Options.UseBackColor)
                BackColor = Appearance.BackColor;
            if (Appearance.Options.UseForeColor)
                ForeColor = Appearance.ForeColor;
            FlatStyle = LookAndFeel.Style == LookAndFeelStyle.Flat ? FlatStyle.Flat : FlatStyle.Standard;
        }
    }
}

namespace DevExpress.Images
{
    /// <summary>
    /// The icon pack is art and is not shipped: every name gives a blank bitmap of the size the
    /// name ends in (16x16 unless it says 32x32).
    /// </summary>
    public class ImageResourceCache
    {
        public static ImageResourceCache Default { get; } = new ImageResourceCache();

        public Image GetImage(string name)
        {
            int size = (name ?? string.Empty).IndexOf("_32x32", StringComparison.OrdinalIgnoreCase) >= 0 ? 32 : 16;
            return new Bitmap(size, size);
        }
    }
}

namespace DevExpress.XtraSplashScreen
{
    /// <summary>
    /// The default wait form: a small window with caption and description over its owner.
    /// </summary>
    public static class SplashScreenManager
    {
        private static Form mWaitForm;

        public static void ShowDefaultWaitForm(Form parentForm, bool useFadeIn, bool useFadeOut, string caption, string description)
        {
            CloseDefaultWaitForm();
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ControlBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(300, 70),
                Text = caption
            };
            form.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            form.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(form.Font, FontStyle.Bold) });
            if (parentForm != null)
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(parentForm.Left + (parentForm.Width - form.Width) / 2, parentForm.Top + (parentForm.Height - form.Height) / 2);
            }

            mWaitForm = form;
            form.Show(parentForm);
            // The caller works on this thread until it closes the form, so paint it now.
            form.Refresh();
        }

        public static void CloseDefaultWaitForm()
        {
            if (mWaitForm == null)
                return;
            mWaitForm.Close();
            mWaitForm.Dispose();
            mWaitForm = null;
        }
    }
}
