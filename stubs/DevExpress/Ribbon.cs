/*
 * Stand-in for the DevExpress WinForms ribbon (not the real library): a ribbon docked at the top of
 * its form that shows its pages as tabs, each page's groups side by side as captioned boxes and
 * each linked item as a control. Bar items, the bar manager and the text-edit repository item are
 * here too, with only the members the add-in manager and its host call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem : ISupportInitialize
    {
        public string Name { get; set; }

        public bool AutoHeight { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        public string NullText { get; set; }

        /// <summary>
        /// Raised for key presses in the text boxes of the edit items that use this repository item.
        /// </summary>
        public event KeyEventHandler KeyDown;

        internal void RaiseKeyDown(object sender, KeyEventArgs e)
        {
            KeyDown?.Invoke(sender, e);
        }
    }
}

namespace DevExpress.XtraBars
{
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; }
    }

    public abstract class BarItem
    {
        public string Caption { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Creates the control that shows one link of this item in a ribbon group.
        /// </summary>
        internal abstract Control CreateLinkControl();
    }

    public class BarButtonItem : BarItem
    {
        public Image LargeGlyph { get; set; }

        /// <summary>
        /// This stub ignores RibbonStyle and always draws a button with the image above the text,
        /// unlike DevExpress, where the style picks a large or small button, with or without text.
        /// </summary>
        public RibbonItemStyles RibbonStyle { get; set; }

        public event ItemClickEventHandler ItemClick;

        internal override Control CreateLinkControl()
        {
            var button = new Button
            {
                Text = Caption,
                Image = LargeGlyph,
                TextImageRelation = TextImageRelation.ImageAboveText,
                AutoSize = true,
                MinimumSize = new Size(72, 64)
            };
            button.Click += (sender, e) => ItemClick?.Invoke(this, new ItemClickEventArgs(this));
            return button;
        }
    }

    public class BarEditItem : BarItem
    {
        private object mEditValue;
        private TextBox mBox;
        private bool mShowsNullText;

        public RepositoryItem Edit { get; set; }

        public int EditWidth { get; set; } = 100;

        /// <summary>
        /// Setting it shows the value in the text box; null empties the box.
        /// </summary>
        public object EditValue
        {
            get { return mEditValue; }
            set { mEditValue = value; ShowValue(); }
        }

        internal bool IsFocused => mBox != null && mBox.Focused;

        /// <summary>
        /// Commits the text box into EditValue.
        /// </summary>
        internal void Commit()
        {
            if (mBox != null && !mShowsNullText)
                mEditValue = mBox.Text.Length == 0 ? null : mBox.Text;
        }

        private void ShowValue()
        {
            if (mBox == null)
                return;
            string text = Convert.ToString(mEditValue);
            string nullText = (Edit as RepositoryItemTextEdit)?.NullText;
            mShowsNullText = text.Length == 0 && !mBox.Focused && !string.IsNullOrEmpty(nullText);
            mBox.ForeColor = mShowsNullText ? SystemColors.GrayText : SystemColors.WindowText;
            mBox.Text = mShowsNullText ? nullText : text;
        }

        internal override Control CreateLinkControl()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            panel.Controls.Add(new Label { Text = Caption, AutoSize = true });
            mBox = new TextBox { Width = EditWidth };
            mBox.GotFocus += (sender, e) =>
            {
                if (mShowsNullText)
                {
                    mShowsNullText = false;
                    mBox.Text = string.Empty;
                    mBox.ForeColor = SystemColors.WindowText;
                }
            };
            mBox.LostFocus += (sender, e) =>
            {
                Commit();
                ShowValue();
            };
            mBox.KeyDown += (sender, e) => (Edit as RepositoryItemTextEdit)?.RaiseKeyDown(sender, e);
            panel.Controls.Add(mBox);
            ShowValue();
            return panel;
        }
    }

    public class BarEditItemLink
    {
        internal BarEditItemLink(BarEditItem item)
        {
            Item = item;
        }

        public BarEditItem Item { get; }

        public void PostEditor()
        {
            Item.Commit();
        }
    }

    public class BarManager
    {
        private readonly RibbonControl mRibbon;

        internal BarManager(RibbonControl ribbon)
        {
            mRibbon = ribbon;
        }

        /// <summary>
        /// The link of the edit item whose text box has the focus, else null.
        /// </summary>
        public BarEditItemLink ActiveEditItemLink
        {
            get
            {
                BarEditItem item = mRibbon.Items.OfType<BarEditItem>().FirstOrDefault(edit => edit.IsFocused);
                return item == null ? null : new BarEditItemLink(item);
            }
        }

        /// <summary>
        /// Returns an id that no item of the ribbon uses yet, from MaxItemId up, and moves
        /// MaxItemId past it.
        /// </summary>
        public int GetNewItemId()
        {
            int id = mRibbon.MaxItemId;
            while (mRibbon.Items.Any(item => item.Id == id))
                id++;
            mRibbon.MaxItemId = id + 1;
            return id;
        }
    }
}

namespace DevExpress.XtraBars.Ribbon
{
    public enum RibbonControlStyle
    {
        Default,
        Office2007,
        Office2010,
        Office2013
    }

    public enum RibbonItemStyles
    {
        Default,
        Large,
        SmallWithText,
        SmallWithoutText,
        All
    }

    /// <summary>
    /// A list that tells its owner of every item added, so the ribbon can show it at once.
    /// </summary>
    public class RibbonCollection<T> : Collection<T>
    {
        private readonly Action<T> mAdded;

        internal RibbonCollection(Action<T> added)
        {
            mAdded = added;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            mAdded(item);
        }
    }

    public class RibbonBarItemCollection : RibbonCollection<BarItem>
    {
        internal RibbonBarItemCollection() : base(item => { })
        {
        }

        public BarButtonItem CreateButton(string caption)
        {
            var button = new BarButtonItem { Caption = caption };
            Add(button);
            return button;
        }
    }

    public class RibbonForm : Form
    {
        public RibbonControl Ribbon { get; set; }
    }

    public class RibbonPage
    {
        public RibbonPage()
        {
            Groups = new RibbonCollection<RibbonPageGroup>(group =>
            {
                group.Page = this;
                Ribbon?.Rebuild();
            });
        }

        public string Name { get; set; }

        public string Text { get; set; }

        public RibbonCollection<RibbonPageGroup> Groups { get; }

        internal RibbonControl Ribbon { get; set; }
    }

    public class RibbonPageGroup
    {
        public RibbonPageGroup()
        {
            ItemLinks = new RibbonCollection<BarItem>(item => Page?.Ribbon?.Rebuild());
        }

        public RibbonPageGroup(string text) : this()
        {
            Text = text;
        }

        public string Name { get; set; }

        public string Text { get; set; }

        public DefaultBoolean CaptionButtonVisible { get; set; }

        public RibbonCollection<BarItem> ItemLinks { get; }

        internal RibbonPage Page { get; set; }
    }

    public class RibbonControl : Panel, ISupportInitialize
    {
        private readonly TabControl mTabs = new TabControl { Dock = DockStyle.Fill };
        private int mInitCount;

        public RibbonControl()
        {
            Dock = DockStyle.Top;
            // This stub gives the ribbon a fixed height of 141 pixels, while the DevExpress ribbon
            // sizes itself to its style and content.
            Height = 141;
            Controls.Add(mTabs);
            Items = new RibbonBarItemCollection();
            Pages = new RibbonCollection<RibbonPage>(page =>
            {
                page.Ribbon = this;
                Rebuild();
            });
            RepositoryItems = new RibbonCollection<RepositoryItem>(item => { });
            Manager = new BarManager(this);
        }

        public RibbonBarItemCollection Items { get; }

        public RibbonCollection<RibbonPage> Pages { get; }

        public RibbonCollection<RepositoryItem> RepositoryItems { get; }

        public BarManager Manager { get; }

        public BarButtonItem ExpandCollapseItem { get; } = new BarButtonItem();

        public int MaxItemId { get; set; }

        /// <summary>
        /// This stub only stores RibbonStyle and ShowApplicationButton and always draws plain tabs
        /// with no application button; in DevExpress they choose the ribbon's paint style and show
        /// or hide its application button.
        /// </summary>
        public RibbonControlStyle RibbonStyle { get; set; }

        public DefaultBoolean ShowApplicationButton { get; set; }

        public void BeginInit()
        {
            mInitCount++;
        }

        public void EndInit()
        {
            mInitCount--;
            Rebuild();
        }

        /// <summary>
        /// Lays out the pages, groups and links anew; held back between BeginInit and EndInit.
        /// </summary>
        internal void Rebuild()
        {
            if (mInitCount > 0)
                return;

            foreach (TabPage old in mTabs.TabPages.Cast<TabPage>().ToList())
                old.Dispose();

            foreach (RibbonPage page in Pages)
            {
                var tab = new TabPage(page.Text);
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (RibbonPageGroup group in page.Groups)
                {
                    var box = new GroupBox { Text = group.Text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    var links = new FlowLayoutPanel { Location = new Point(6, 18), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
                    foreach (BarItem item in group.ItemLinks)
                        links.Controls.Add(item.CreateLinkControl());
                    box.Controls.Add(links);
                    groups.Controls.Add(box);
                }

                tab.Controls.Add(groups);
                mTabs.TabPages.Add(tab);
            }
        }
    }
}
