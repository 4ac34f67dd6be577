/*
 * Shows the records of a picture table as a scrollable grid of thumbnails, which the user can
 * select, save, print or send to other card forms. imagecache holds the items in display order,
 * datacache maps record IDs to those same objects so update notifications can find them, and
 * selectedindex holds positions into imagecache rather than IDs. Painting walks the visible rows
 * and starts one loader thread per visible item that has neither an image nor a failure mark;
 * threaddata tracks those threads by position. UpdateThumbnail recomputes the scroll range and
 * aborts loaders outside the view. The grid is replaced by ReceiveCard or by a keyword or show-all
 * ID query run on a BackgroundWorker.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvreMex.Plugin.Thumbnail
{
    public partial class ThumbForm : Form, IVVForm, INotifyUpdate, IReceiveCard
    {
        /// <summary>
        /// Returns the designer toolbar, to which the constructor appends the size trackbar.
        /// </summary>
        public ToolStrip MainToolStrip
        {
            get { return tool; }
        }

        /// <summary>
        /// The form supplies no secondary tool strip and no status strip.
        /// </summary>
        public ToolStrip SubToolStrip
        {
            get { return null; }
        }

        public StatusStrip StatusStrip
        {
            get { return null; }
        }

        /// <summary>
        /// The constructor stores the project node in Tag; the as-cast gives null if Tag holds
        /// anything else.
        /// </summary>
        public TreeNode ProjectNode
        {
            get { return Tag as TreeNode; }
        }

        /// <summary>
        /// Printing and saving are both offered only while at least one thumbnail is selected.
        /// </summary>
        public EnableType EnableMenus
        {
            get
            {
                EnableType result = 0;
                if (selectedindex.Count > 0)
                    result |= EnableType.PRINT;
                if (selectedindex.Count > 0)
                    result |= EnableType.SAVE;

                return result;
            }
        }

        /// <summary>
        /// The print dialog is handed the live item array and selection list and is shown modally.
        /// </summary>
        public void OnClickPrint()
        {
            PrintForm form = new PrintForm(table, pct_name, imagecache, selectedindex, util);
            form.ShowDialog();
        }

        /// <summary>
        /// One selected item is saved as a single file chosen in a SaveFileDialog, and several are
        /// written into a chosen folder by ProgressForm. An empty selection does nothing.
        /// </summary>
        public void OnClickSave(bool saveas)
        {
            int count = selectedindex.Count;
            if (count == 1)
            {
                // selectedindex holds grid positions, so the record ID is read from the item at
                // that position.
                int index = imagecache[selectedindex[0]].index;
                // Reads the stored picture file name of the record; a relative name is resolved
                // against the table's EditPath.
                String sql = string.Format("SELECT {0} FROM {1} WHERE {2}={3};",
                    pct_name, table.TableName, Thumbnail.STR_ID, index);
                String filename = table.IFirebird.ExecScalar(sql) as String;
                if (!Path.IsPathRooted(filename))
                    filename = util.ToAbsolutePath(table.EditPath, filename);

                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = filename;
                dlg.Filter = global::EvreMex.Plugin.Properties.Resources.str_AllFilesFilter;
                dlg.InitialDirectory = Path.GetDirectoryName(filename);
                if (dlg.ShowDialog() == DialogResult.Cancel)
                    return;

                // Without the companion table the picture exists only as the named file, which is
                // copied over any existing target.
                if (!embed)
                {
                    File.Copy(filename, dlg.FileName, true);
                    return;
                }

                // Embedded pictures are read from the companion table named table, "$", picture
                // column; for example table PHOTO with column FILE gives PHOTO$FILE.
                sql = string.Format("SELECT {0} FROM {1}${2} WHERE {3}={4};",
                    Thumbnail.STR_BINARY, table.TableName, pct_name, Thumbnail.STR_ID, index);
                File.WriteAllBytes(dlg.FileName, table.IFirebird.ExecScalar(sql) as byte[]);
                return;
            }

            if (count > 1)
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = global::EvreMex.Plugin.Thumbnail.Properties.Resources.strSaveFolder;
                dlg.SelectedPath = Path.GetDirectoryName(table.EditPath);
                if (dlg.ShowDialog() == DialogResult.Cancel)
                    return;

                String folder = dlg.SelectedPath;
                // Adds a separator only when it is missing, so C:\out becomes C:\out\ while
                // C:\out\ stays unchanged.
                if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    folder = folder + Path.DirectorySeparatorChar.ToString();

                ProgressForm progress = new ProgressForm(table, pct_name, folder, imagecache, selectedindex);
                progress.ShowDialog();
            }
        }

        private IFirebirdTable table;
        private IVVUtility util;

        /// <summary>
        /// True when the companion table holding picture bytes exists; set once in the constructor.
        /// </summary>
        private bool embed;
        /// <summary>
        /// Name of the picture file name column; it stays null when the table has none, and in that
        /// case the toolbar is disabled.
        /// </summary>
        private String pct_name;
        /// <summary>
        /// Loader threads keyed by grid position. CreateThumbnail adds an entry before starting the
        /// thread, and the thread removes it in its own finally block, so entries are removed from
        /// worker threads.
        /// </summary>
        private ConcurrentDictionary<int, Thread> threaddata = new ConcurrentDictionary<int, Thread>();
        /// <summary>
        /// Items in display order; null until ReceiveCard or a query fills it, and both
        /// UpdateThumbnail and DrawThumbnail do nothing while it is null.
        /// </summary>
        private ThumbnailData[] imagecache;
        /// <summary>
        /// Maps record IDs to the same ThumbnailData objects held in imagecache.
        /// </summary>
        private Dictionary<int, ThumbnailData> datacache;
        /// <summary>
        /// Positions into imagecache in the order they were selected, not record IDs.
        /// </summary>
        private List<int> selectedindex = new List<int>();
        /// <summary>
        /// margin insets an image inside its cell, textheight is the caption strip below each cell,
        /// and padding offsets the grid from the left and top edges.
        /// </summary>
        private const int margin = 3;
        private const int textheight = 16;
        private const int padding = 5;

        /// <summary>
        /// Its value is the thumbnail edge length in pixels; it starts at 128.
        /// </summary>
        private ToolStripTrackBar tsTrackSize;
        /// <summary>
        /// Guards UpdateThumbnail against re-entry: changing the scrollbar there can raise
        /// ValueChanged, whose handler calls UpdateThumbnail again, and that nested call returns at
        /// once.
        /// </summary>
        private bool updatelock;

        /// <summary>
        /// The grid starts empty, so nothing is shown until ReceiveCard or Show All supplies record
        /// IDs.
        /// </summary>
        public ThumbForm(TreeNode pnode, IFirebirdTable table, IVVUtility util)
            : base()
        {
            this.util = util;
            Tag = pnode;
            this.table = table;
            InitializeComponent();

            // Added after InitializeComponent, so the trackbar is the last item on the toolbar.
            tsTrackSize = new ToolStripTrackBar();
            tsTrackSize.Value = 128;
            tsTrackSize.Size = new Size(120, 22);
            tsTrackSize.ValueChanged += new EventHandler(this.tsSize_ValueChanged);
            tool.Items.Add(tsTrackSize);

            tsTxtKeyword.Size = new Size(80, 22);

            tsBtnQuick.Image = global::EvreMex.Plugin.Properties.Resources.img_Find;

            imagecache = null;
            datacache = null;

            // Maps picture attribute types to the column names that carry them.
            Dictionary<DBAttrType, String> parts = table.GetAttributedParts(DBAttrType.PICTURE);

            // Without a file name column the grid cannot locate pictures; with the toolbar
            // disabled, OnPaint draws a message instead of the grid.
            if (!parts.ContainsKey(DBAttrType.PICTURE_FILENAME))
            {
                tool.Enabled = false;
                vsb.Enabled = false;
            }
            else
            {
                pct_name = parts[DBAttrType.PICTURE_FILENAME];
                embed = table.IFirebird.ExistTable(table.TableName + "$" + pct_name);
            }
            // Adds one transfer submenu for each card form plugin that can also receive records.
            // The plugin is kept in the submenu's Tag for both send handlers, and the fixed "New"
            // entry is always first.
            foreach (IVVCardFormPlugin transplug in util.EnumPlugins<IVVCardFormPlugin>())
            {
                if (!(transplug is IVVReceivable))
                    continue;

                ToolStripMenuItem menu = new ToolStripMenuItem(
                    string.Format(global::EvreMex.Plugin.Properties.Resources.str_Transfer, ((IVVPlugin)transplug).PluginName));
                menu.Tag = transplug;
                menu.DropDownOpening += new EventHandler(OnOpeningReciveForm);
                ToolStripItem toolStripMenuItem = menu.DropDownItems.Add(
                    global::EvreMex.Plugin.Properties.Resources.str_New);
                toolStripMenuItem.Click += new EventHandler(OnClickSendNewForm);
                cmenu.Items.Add(menu);
            }

            // Keyword search needs at least one of the date-time, latitude or longitude columns to
            // compare against.
            if (!parts.ContainsKey(DBAttrType.PICTURE_DATETIME) &&
                !parts.ContainsKey(DBAttrType.PICTURE_LATITUDE) &&
                !parts.ContainsKey(DBAttrType.PICTURE_LONGITUDE))
            {
                tsTxtKeyword.Enabled = false;
                tsBtnQuick.Enabled = false;
            }

            // Returns immediately, because imagecache is still null here.
            UpdateThumbnail();
        }

        /// <summary>
        /// Rebuilds the submenu on every opening: all entries after "New" are removed, then one
        /// entry is added for each other open form of the plugin's form type found from this
        /// project node. With two such forms the submenu reads New, separator, form A, form B; with
        /// none, no separator is added.
        /// </summary>
        private void OnOpeningReciveForm(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;
            ToolStripItemCollection items = menu.DropDownItems;
            while (items.Count > 1)
                items.RemoveAt(1);

            IVVReceivable transplug = menu.Tag as IVVReceivable;
            Type tformtype = transplug.FormType;
            foreach (IReceiveCard card in util.EnumTarget<IReceiveCard>(Tag as TreeNode, true))
            {
                if (card == this)
                    continue;

                if (!card.GetType().Equals(tformtype))
                    continue;

                ToolStripItem toolStripMenuItem = items.Add(((Control)card).Text);
                toolStripMenuItem.Click += new EventHandler(OnClickSendExistForm);
                toolStripMenuItem.Tag = card;
            }

            if (items.Count > 1)
                items.Insert(1, new ToolStripSeparator());
        }

        /// <summary>
        /// Turns selected positions into record IDs in reverse selection order; selectedindex [4,
        /// 1, 7] yields the IDs of items 7, 1 and 4. An empty selection gives an empty array.
        /// </summary>
        private int[] GetSelectedIndexes()
        {
            int count = selectedindex.Count;
            int[] indexes = new int[count];
            int i = count - 1;
            foreach (int vindex in selectedindex)
                indexes[i--] = imagecache[vindex].index;
            return indexes;
        }
        private void OnClickSendNewForm(object sender, EventArgs e)
        {
            // New forms are appended under the parent of this form's project node.
            TreeNode patient = (Tag as TreeNode).Parent;
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;
            // The clicked "New" item belongs to the transfer submenu, whose Tag holds the plugin.
            IVVCardFormPlugin transplug = menu.OwnerItem.Tag as IVVCardFormPlugin;
            if (transplug == null)
                return;
            IVVReceivable recvplug = transplug as IVVReceivable;
            int[] indexes = GetSelectedIndexes();
            // A plugin that accepts many records gets one new form with every ID. A single-receive
            // plugin gets one new form per ID, capped at the first ten, so 25 selected items open
            // 10 forms.
            if (!recvplug.SingleReceive)
            {
                IVVForm form = util.AppendNewPluginForm(table, patient, transplug);
                if (form is IReceiveCard)
                    (form as IReceiveCard).ReceiveCard(indexes);
            }
            else
            {
                int length = indexes.Length;
                if (length > 10)
                    length = 10;
                for (int i = 0; i < length; i++)
                {
                    IVVForm form = util.AppendNewPluginForm(table, patient, transplug);
                    if (form is IReceiveCard)
                        (form as IReceiveCard).ReceiveCard(new int[1] { indexes[i] });
                }

            }
        }
        private void OnClickSendExistForm(object sender, EventArgs e)
        {
            ToolStripItem menu = (ToolStripItem)sender;
            // The target form was stored in the item's Tag when the submenu was opened.
            IReceiveCard card = menu.Tag as IReceiveCard;
            if (card == null)
                return;

            card.ReceiveCard(GetSelectedIndexes());
        }
        /// <summary>
        /// Replaces the whole grid with the given record IDs. Running loaders of the old grid are
        /// aborted first.
        /// </summary>
        public void ReceiveCard(int[] indexes)
        {
            // 現在のスレッドを停止する
            List<int> keys = new List<int>();
            // Keys are collected first; TryGetValue then skips entries whose threads have already
            // removed themselves.
            foreach (KeyValuePair<int, Thread> pair in threaddata)
                keys.Add(pair.Key);
            foreach (int id in keys)
                if (threaddata.TryGetValue(id, out Thread thread))
                    thread.Abort();

            // 新しくサムネイル情報を登録する
            selectedindex.Clear();
            // Every new item starts with no image, not failed and unselected, so the next paint
            // starts a loader for each visible one.
            imagecache = new ThumbnailData[indexes.Length];
            datacache = new Dictionary<int, ThumbnailData>();
            for (int i = 0; i < indexes.Length; i++)
            {
                imagecache[i] = new ThumbnailData();
                imagecache[i].loadfailed = false;
                imagecache[i].index = indexes[i];
                imagecache[i].selected = false;
                // A duplicate ID in indexes makes Dictionary.Add throw ArgumentException.
                datacache.Add(indexes[i], imagecache[i]);
            }

            UpdateThumbnail();
        }
        /// <summary>
        /// Reacts only to inserts and deletes on this form's own table, where param[0] is the
        /// record ID; records not in the grid are ignored. An insert clears the image and failure
        /// mark so the next paint reloads it, and a delete marks the item failed so it shows "No
        /// Image".
        /// </summary>
        public void NotifyUpdate(UpdateType type, IFirebirdTable ftable, params object[] param)
        {
            if (type != UpdateType.INSERT && type != UpdateType.DELETE)
                return;
            if (ftable != table)
                return;

            ThumbnailData data;
            int key = (int)param[0];
            if (datacache == null || !datacache.TryGetValue(key, out data))
                return;

            if (type == UpdateType.INSERT)
            {
                data.image = null;
                data.loadfailed = false;
            }
            else
            {
                data.image = null;
                data.loadfailed = true;
            }
            Invalidate();
        }

        /// <summary>
        /// Maps a client point to a grid position, or to -1 outside any item. With size 128 (cell
        /// 134 by 150), a 600-pixel width and a 17-pixel scrollbar there are 581 / 134 = 4 columns.
        /// A click at (300, 100) with scroll 200 gives y = 295 and row start 1 * 4 = 4, and x = 295
        /// / 134 = 2, so position 6.
        /// </summary>
        private int GetIndexFromPosition(Point pt)
        {
            int tw, th;
            GetThumbSize(out tw, out th);
            // Columns are counted as UpdateThumbnail and DrawThumbnail lay them out.
            int wcount = (ClientSize.Width - vsb.Width - 2) / tw;
            if (wcount == 0)
                wcount = 1;
            int y = vsb.Value + pt.Y - padding;
            if (y < 0)
                return -1;
            // Holds the position of the first item in that row, not the row number.
            int row = y / th * wcount;
            int x = pt.X - padding;
            if (x < 0)
                return -1;
            x /= tw;
            if (x >= wcount)
                return -1;
            if (imagecache == null || row + x >= imagecache.Length)
                return -1;
            return row + x;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The right button opens the context menu at the cursor and leaves the selection
            // unchanged.
            if (e.Button == MouseButtons.Right)
                cmenu.Show(PointToScreen(e.Location));
            base.OnMouseDown(e);
        }

        /// <summary>
        /// A left click selects a range with Shift, toggles one item with Ctrl, and otherwise
        /// selects only the clicked item. Clicks outside any item change nothing.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int index = GetIndexFromPosition(e.Location);
                if (index != -1)
                {
                    // Every item is deselected and all but the most recently added entry are
                    // dropped; that entry is the anchor. The selection becomes the inclusive range
                    // between the anchor and the click, so with selection [2, 9] a Shift-click on
                    // 5 selects 5 through 9. With an empty selection only the clicked item is
                    // selected.
                    if ((ModifierKeys & Keys.Shift) != 0)
                    {
                        int count = selectedindex.Count;
                        foreach (int sindex in selectedindex)
                            imagecache[sindex].selected = false;
                        for (int i = 0; i < count - 1; i++)
                            selectedindex.RemoveAt(0);

                        int last = selectedindex.Count > 0 ? selectedindex[0] : index;
                        if (index > last)
                        {
                            int temp = index;
                            index = last;
                            last = temp;
                        }
                        selectedindex.Clear();
                        for (int i = index; i <= last; i++)
                        {
                            imagecache[i].selected = true;
                            selectedindex.Add(i);
                        }
                    }
                    else if ((ModifierKeys & Keys.Control) == 0)
                    {
                        // A plain click drops the old selection and selects the clicked item
                        // alone.
                        foreach (int sindex in selectedindex)
                            imagecache[sindex].selected = false;
                        selectedindex.Clear();
                        imagecache[index].selected = true;
                        selectedindex.Add(index);
                    }
                    else
                    {
                        // Ctrl toggles the item. Selection order is kept, and GetSelectedIndexes
                        // later reverses it.
                        imagecache[index].selected = !imagecache[index].selected;
                        if (imagecache[index].selected)
                            selectedindex.Add(index);
                        else
                            selectedindex.Remove(index);
                    }
                    Invalidate();
                }
            }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// The wheel delta is applied as pixels, so one notch up (delta 120) scrolls 120 pixels up.
        /// The value is clamped to the bar's range, and setting it raises ValueChanged, which lays
        /// the grid out again.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int value = vsb.Value;
            value += -e.Delta;
            if (value < vsb.Minimum)
                value = vsb.Minimum;
            else if (value > vsb.Maximum)
                value = vsb.Maximum;
            vsb.Value = value;
        }

        /// <summary>
        /// The cell is the trackbar size plus 6, and its height adds the caption strip; size 128
        /// gives 134 by 150.
        /// </summary>
        private void GetThumbSize(out int w, out int h)
        {
            w = tsTrackSize.Value + 6;
            h = w + textheight;
        }

        /// <summary>
        /// Finds the first visible position and aborts any loader whose position lies outside the
        /// view. It then sets the scroll range and repaints; loaders for visible items are started
        /// by painting, not here.
        /// </summary>
        private void UpdateThumbnail()
        {
            if (updatelock || imagecache == null)
                return;

            updatelock = true;

            int tw, th;
            GetThumbSize(out tw, out th);

            int clh = ClientSize.Height - padding;
            int wcount = (ClientSize.Width - vsb.Width - 2) / tw;
            if (wcount == 0)
                wcount = 1;

            int offset = vsb.Value;
            int hindex = offset / th;
            if (hindex < 0)
                hindex = 0;

            int index = hindex * wcount;

            List<int> stopkeys = new List<int>();
            foreach (KeyValuePair<int, Thread> pair in threaddata)
            {
                // Loaders kept are those from the first visible position up to that position plus
                // wcount times the number of whole rows that fit.
                if (pair.Key < index || pair.Key > index + wcount * (clh / th))
                    stopkeys.Add(pair.Key);
            }
            foreach (int key in stopkeys)
                if (threaddata.TryGetValue(key, out Thread thread))
                    thread.Abort();

            // With 30 items, 4 columns, row height 150 and a 400-pixel client height, the maximum
            // is (30 / 4 + 1) * 150 - 400 + 16 = 816.
            vsb.Maximum = (imagecache.Length / wcount + 1) * th - ClientSize.Height + textheight;
            // A ScrollBar lowers Minimum when Maximum is set below it, so a negative Minimum means
            // the rows fit in the window. For example, 6 items give 2 * 150 - 400 + 16 = -84, and
            // the bar is then reset and disabled.
            if (vsb.Minimum < 0)
            {
                vsb.Minimum = 0;
                vsb.Value = 0;
                vsb.Enabled = false;
            }
            else
                vsb.Enabled = true;

            Invalidate();
            updatelock = false;
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            // Before the window handle exists nothing is laid out, and the base event is not
            // raised either.
            if (!IsHandleCreated)
                return;

            base.OnClientSizeChanged(e);
            UpdateThumbnail();
        }

        private void vsb_ValueChanged(object sender, EventArgs e)
        {
            if (!IsHandleCreated)
                return;
            UpdateThumbnail();
        }

        private void tsSize_ValueChanged(object sender, EventArgs e)
        {
            UpdateThumbnail();
        }

        /// <summary>
        /// Starts at most one loader per grid position; DrawThumbnail calls this for each visible
        /// item still waiting for an image.
        /// </summary>
        private void CreateThumbnail(int no)
        {
            if (threaddata.ContainsKey(no))
                return;  // すでに処理中のものはパス
            Thread thr = new Thread(new ParameterizedThreadStart(CreateThumbnailThread));
            threaddata.TryAdd(no, thr);
            thr.Start(no);
        }
        /// <summary>
        /// Loads one thumbnail on its own thread and repaints through Invoke. An abort ends it
        /// quietly, any other exception marks the item failed, and the finally block always removes
        /// the entry from threaddata.
        /// </summary>
        private void CreateThumbnailThread(Object o)
        {
            int no = (int)o;
            // The item is held, not its position, so a loader still running when the grid is
            // replaced writes into its own item.
            ThumbnailData data = imagecache[no];
            int index = data.index;

            IList<DBAttributedData> list;
            // The query runs inside a finally block because a thread abort is deferred until
            // finally blocks finish, so an abort cannot interrupt the database call partway
            // through.
            try { }
            finally
            {
                list = table.GetAttributedValue(DBAttrType.PICTURE_THUMBNAIL, index, index);
            }
            try
            {
                if (list.Count > 0)
                {
                    Image img = list[0].thumbnail;
                    // When no stored thumbnail exists and pictures are embedded, the image is
                    // extracted from the resolved file path at up to 256 by 256.
                    if (img == null && embed)
                    {
                        String strpath = (String)table.IFirebird.ExecScalar(
                            string.Format("SELECT {0} FROM {1} WHERE {2}={3};",
                            pct_name, table.TableName, Thumbnail.STR_ID, index));

                        if (!Path.IsPathRooted(strpath))
                            strpath = util.ToAbsolutePath(table.EditPath, strpath);
                        img = util.ExtractImage(strpath, new Size(256, 256));
                    }

                    // A null result marks the item failed, so later paints draw "No Image" instead
                    // of starting another loader.
                    data.loadfailed = (img == null);
                    data.image = img;
                    data.title = list[0].title;
                }
                else
                    data.loadfailed = true;

                // Invoke runs the repaint on the UI thread and waits for it to finish.
                Invoke((MethodInvoker)InvokeInvalidate);
            }
            catch (ThreadAbortException) { }
            catch (Exception) { data.loadfailed = true; }
            finally
            {
                // Removing the entry lets a later paint start a new loader for the same position,
                // for example after an abort left the item without an image or a failure mark.
                threaddata.TryRemove(no, out _);
            }
        }

        private void InvokeInvalidate()
        {
            Invalidate();
        }
        /// <summary>
        /// Draws only the visible rows. With scroll offset 200 and row height 150 the first row
        /// starts 50 pixels above the top and begins at row 1, which is position 4 when there are 4
        /// columns. Rows are drawn until the next one would start below the client height.
        /// </summary>
        private void DrawThumbnail(Graphics g)
        {
            if (imagecache == null || imagecache.Length == 0)
                return;

            g.SmoothingMode = SmoothingMode.AntiAlias;

            int tw, th;
            GetThumbSize(out tw, out th);

            Rectangle rectTemplate = new Rectangle(0, 0,
                tsTrackSize.Value, tsTrackSize.Value);
            Size maxsize = new Size(256, 256);

            StringFormat sfCenter = StringFormat.GenericDefault;
            sfCenter.LineAlignment = StringAlignment.Center;
            sfCenter.Alignment = StringAlignment.Center;

            int clh = ClientSize.Height - padding;
            int wcount = (ClientSize.Width - vsb.Width - 2) / tw;
            if (wcount == 0)
                wcount = 1;

            int offset = vsb.Value;
            int top = -(offset % th);
            int hindex = offset / th;
            if (hindex < 0)
                hindex = 0;

            int index = hindex * wcount;
            if (index >= imagecache.Length)
                return;

            for (; top < clh; )
            {
                Rectangle rectCell = rectTemplate;
                Rectangle rectThumbArea = util.GetThumbnailRect(rectTemplate, maxsize);

                rectCell.Y = top + padding;
                rectThumbArea.Y += top;

                for (int col = 0; col < wcount; col++)
                {
                    Image image = imagecache[index].image;

                    // A selected cell gets a rounded rectangle with 3-pixel corners, 6 pixels
                    // larger than the thumbnail area, filled with a vertical gradient from a very
                    // light highlight to the highlight color. The brush and path are disposed
                    // after each cell.
                    if (imagecache[index].selected)
                    {
                        Rectangle rectIndicator = rectThumbArea;
                        rectIndicator.X += padding;
                        rectIndicator.Width += 6;
                        rectIndicator.Y += padding;
                        rectIndicator.Height += 6;

                        GraphicsPath path = new GraphicsPath();
                        path.AddArc(new Rectangle(rectIndicator.Left, rectIndicator.Top, 6, 6), 180, 90);
                        path.AddLine(rectIndicator.Left + 3, rectIndicator.Top, rectIndicator.Right - 3, rectIndicator.Top);
                        path.AddArc(new Rectangle(rectIndicator.Right - 6, rectIndicator.Top, 6, 6), -90, 90);
                        path.AddLine(rectIndicator.Right, rectIndicator.Top + 3, rectIndicator.Right, rectIndicator.Bottom - 3);
                        path.AddArc(new Rectangle(rectIndicator.Right - 6, rectIndicator.Bottom - 6, 6, 6), 0, 90);
                        path.AddLine(rectIndicator.Right - 3, rectIndicator.Bottom, rectIndicator.Left + 3, rectIndicator.Bottom);
                        path.AddArc(new Rectangle(rectIndicator.Left, rectIndicator.Bottom - 6, 6, 6), 90, 90);
                        path.CloseFigure();
                        LinearGradientBrush gbrush =
                            new LinearGradientBrush(rectIndicator,
                            ControlPaint.LightLight(ControlPaint.LightLight(SystemColors.Highlight)),
                            SystemColors.Highlight, LinearGradientMode.Vertical);

                        g.FillPath(gbrush, path);
                        g.DrawPath(SystemPens.Highlight, path);

                        gbrush.Dispose();
                        path.Dispose();
                    }

                    // An item with an image is drawn fitted into its cell, a failed item shows "No
                    // Image", and any other item starts a loader; its image appears on the repaint
                    // that the loader requests.
                    if (image != null)
                    {
                        Rectangle rectPlotArea = util.GetThumbnailRect(rectCell, image.Size);

                        rectPlotArea.X += padding + margin;
                        rectPlotArea.Y += margin;
                        g.DrawImage(image, rectPlotArea, new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                    }
                    else if (imagecache[index].loadfailed)
                        g.DrawString("No Image", Font, SystemBrushes.WindowText, rectThumbArea, sfCenter);
                    else
                        CreateThumbnail(index);

                    String title = imagecache[index].title;
                    // Without a title the caption falls back to the record ID, for example
                    // "No.42".
                    if (string.IsNullOrEmpty(title))
                        title = string.Format("No.{0}", imagecache[index].index);
                    g.DrawString(title, Font, SystemBrushes.WindowText,
                        new Rectangle(rectCell.X + padding, rectCell.Bottom + padding,
                        rectCell.Width, textheight), sfCenter);

                    index++;

                    rectCell.X += tw;
                    rectThumbArea.X += tw;
                    // Drawing stops after the last item, so the final row may be partly filled.
                    if (index >= imagecache.Length)
                        return;
                }

                top += th;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(SystemColors.Window);

            // A disabled toolbar means the table has no picture file name column; a message is
            // then centered in the area left of the scrollbar.
            if (!tool.Enabled)
            {
                StringFormat sfCenter = StringFormat.GenericDefault;
                sfCenter.LineAlignment = StringAlignment.Center;
                sfCenter.Alignment = StringAlignment.Center;

                Rectangle rect = ClientRectangle;
                rect.Width -= vsb.Width;
                g.DrawString(global::EvreMex.Plugin.Thumbnail.Properties.Resources.strNoPctAttr,
                    Font, SystemBrushes.WindowText, rect, sfCenter);
                return;
            }

            DrawThumbnail(g);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Builds an ID query that matches the keyword against any of the date-time, latitude and
        /// longitude columns, joined with OR. Attribute columns are matched to table fields by
        /// case-insensitive name. Text columns (TEXT, or BLOB subtype 1) use LIKE with a backslash
        /// escape, and other columns use equality with quotes doubled. The query then runs on a
        /// BackgroundWorker.
        /// </summary>
        private void tsBtnQuick_Click(object sender, EventArgs e)
        {
            Dictionary<DBAttrType, String> parts = table.GetAttributedParts(
                DBAttrType.PICTURE_DATETIME | DBAttrType.PICTURE_LATITUDE | DBAttrType.PICTURE_LONGITUDE);
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("SELECT {0} FROM {1} WHERE ", Thumbnail.STR_ID, table.TableName);
            bool first = true;

            FbFieldData[] fields = table.GetTableFields();
            foreach (KeyValuePair<DBAttrType, String> pair in parts)
            {
                foreach (FbFieldData field in fields)
                {
                    if (string.Compare(field.fieldname, pair.Value, true) != 0)
                        continue;

                    if (!first)
                        builder.Append(" OR ");
                    else
                        first = false;
                    if (field.type == "TEXT" ||
                        (field.type == "BLOB" && field.blobtype == 1))
                    {
                        String keyword = tsTxtKeyword.Text;
                        // Backslashes are escaped first so that the escapes added for % and _ are
                        // not doubled. For example, the keyword 10% becomes LIKE '%10\%%'.
                        keyword = keyword.Replace("\\", "\\\\");
                        keyword = keyword.Replace("%", "\\%");
                        keyword = keyword.Replace("_", "\\_");
                        keyword = keyword.Replace("'", "''");
                        builder.AppendFormat("{0} LIKE '%{1}%' ESCAPE '\\'",
                            pair.Value, keyword);
                    }
                    else
                        builder.AppendFormat("{0}='{1}'", pair.Value, tsTxtKeyword.Text.Replace("'", "''"));
                }
            }

            builder.Append(";");

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(OnWorkGetThumbnailIndexes);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnCompleteGetThumbnailIndexes);
            worker.RunWorkerAsync(builder.ToString());
        }

        /// <summary>
        /// Runs on the worker thread and builds one fresh, unselected item per row from its ID
        /// column, rebuilding datacache as rows are read. The result is closed even if reading
        /// fails, and any exception reaches the completion handler as e.Error. A duplicate ID makes
        /// Dictionary.Add throw.
        /// </summary>
        private void OnWorkGetThumbnailIndexes(object sender, DoWorkEventArgs e)
        {
            List<ThumbnailData> list = new List<ThumbnailData>();
            datacache = new Dictionary<int, ThumbnailData>();
            IFbResult result = null;
            try
            {
                result = (IFbResult)table.IFirebird.ExecCommand(e.Argument.ToString());
                foreach (Hashtable tbl in (IEnumerable)result)
                {
                    ThumbnailData data = new ThumbnailData();
                    data.image = null;
                    data.title = null;
                    data.index = (int)tbl[Thumbnail.STR_ID];
                    data.loadfailed = false;
                    data.selected = false;
                    list.Add(data);
                    datacache.Add(data.index, data);
                }
            }
            finally
            {
                if (result != null)
                    result.Close();
            }
            e.Result = list;
        }
        /// <summary>
        /// Runs on the UI thread; a failed query is shown and the grid stays. Otherwise the new array
        /// replaces the grid, and the selection starts empty.
        /// </summary>
        private void OnCompleteGetThumbnailIndexes(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Old positions do not apply to the new array, so the selection is cleared before the
            // array is swapped in.
            selectedindex.Clear();
            imagecache = ((List<ThumbnailData>)e.Result).ToArray();
            UpdateThumbnail();
        }

        /// <summary>
        /// Loads the ID of every row in the table through the same worker path as the keyword
        /// search.
        /// </summary>
        private void tsShowAll_Click(object sender, EventArgs e)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(OnWorkGetThumbnailIndexes);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnCompleteGetThumbnailIndexes);
            worker.RunWorkerAsync(string.Format("SELECT {0} FROM {1};", Thumbnail.STR_ID, table.TableName));
        }

        /// <summary>
        /// Combines the key with the current modifiers and asks util for the shortcut's name.
        /// "SelectAll" selects every item in order and reports the key as handled; every other key
        /// goes to the base handling.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            String name = util.GetShortcutTypeName((Shortcut)(keyData | ModifierKeys));
            switch (name)
            {
                case "SelectAll":
                    selectedindex.Clear();
                    if (imagecache != null)
                    {
                        int i = 0;
                        foreach (ThumbnailData data in imagecache)
                        {
                            data.selected = true;
                            selectedindex.Add(i++);
                        }
                    }
                    Invalidate();
                    break;
                default:
                    return base.ProcessDialogKey(keyData);
            }
            return true;
        }
    }
}
