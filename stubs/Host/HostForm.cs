// Stand-in for the host program's main window (not this project's code): each plug-in form is
// shown in a tab under its own toolbar, and the File menu calls the active form's save and print.
using System;
using System.Drawing;
using System.Windows.Forms;
using EvreMex.Plugin;

namespace EvreMex.Host
{
    public class HostForm : Form
    {
        private readonly TabControl tabs = new TabControl();
        private readonly ToolStripMenuItem save = new ToolStripMenuItem("保存");
        private readonly ToolStripMenuItem saveAs = new ToolStripMenuItem("名前を付けて保存");
        private readonly ToolStripMenuItem print = new ToolStripMenuItem("印刷");

        public HostForm(String database, String tableName)
        {
            Text = tableName + " - " + database;
            ClientSize = new Size(800, 600);
            tabs.Dock = DockStyle.Fill;
            tabs.ImageList = new ImageList();
            save.Click += delegate { ActiveVVForm.OnClickSave(false); };
            saveAs.Click += delegate { ActiveVVForm.OnClickSave(true); };
            print.Click += delegate { ActiveVVForm.OnClickPrint(); };
            ToolStripMenuItem file = new ToolStripMenuItem("ファイル");
            file.DropDownItems.AddRange(new ToolStripItem[] { save, saveAs, print });
            file.DropDownOpening += delegate { UpdateMenus(); };
            MainMenuStrip = new MenuStrip();
            MainMenuStrip.Items.Add(file);
            Controls.Add(tabs);
            Controls.Add(MainMenuStrip);

            Utility = new VVUtility(this);
            Table = new FirebirdTable(database, tableName, Utility);
            TreeNode patient = new TreeNode("patient");
            foreach (IVVPlugin plugin in Utility.EnumPlugins<IVVPlugin>())
                plugin.GetUtility(Utility);
            foreach (IVVCardFormPlugin plugin in Utility.EnumPlugins<IVVCardFormPlugin>())
                Utility.AppendNewPluginForm(Table, patient, plugin);
            UpdateMenus();
        }

        public VVUtility Utility { get; private set; }

        public FirebirdTable Table { get; private set; }

        public IVVForm ActiveVVForm
        {
            get { return tabs.SelectedTab == null ? null : tabs.SelectedTab.Tag as IVVForm; }
        }

        /// <summary>Save, Save As and Print follow the active form's EnableMenus.</summary>
        public void UpdateMenus()
        {
            EnableType enable = ActiveVVForm == null ? 0 : ActiveVVForm.EnableMenus;
            save.Enabled = saveAs.Enabled = (enable & EnableType.SAVE) != 0;
            print.Enabled = (enable & EnableType.PRINT) != 0;
        }

        /// <summary>
        /// The form fills a new tab, marked with the plug-in's icon, below its MainToolStrip, which
        /// is taken out of the form so that it does not cover the form's client area.
        /// </summary>
        public void ShowVVForm(IVVForm vvform, String text, Image icon)
        {
            Form form = (Form)vvform;
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            form.Text = text;
            TabPage page = new TabPage(text);
            page.Tag = vvform;
            tabs.ImageList.Images.Add(icon);
            page.ImageIndex = tabs.ImageList.Images.Count - 1;
            page.Controls.Add(form);
            if (vvform.MainToolStrip != null)
            {
                // Mono lays a ToolStripControlHost out at its control's preferred width, 0 for a
                // TextBox or an empty UserControl: the width the form gave, or the default
                // ToolStripTextBox width of 100 where none is left, is kept as its minimum.
                foreach (ToolStripItem item in vvform.MainToolStrip.Items)
                    if (item is ToolStripControlHost)
                        ((ToolStripControlHost)item).Control.MinimumSize = new Size(item.Size.Width > 0 ? item.Size.Width : 100, 0);
                page.Controls.Add(vvform.MainToolStrip);
            }
            tabs.TabPages.Add(page);
            tabs.SelectedTab = page;
            form.Show();
        }
    }
}
