using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvreMex.Host;
using Xunit;

namespace EvreMex.Plugin.Thumbnail.Tests
{
    /// <summary>One test for each task a user does, run as a user starts it from the host stand-in.</summary>
    public class JobTests : Fixture
    {
        [Fact]
        public void PluginStart_HostFindsThePluginAndOpensItsFormForTheTable()
        {
            HostForm host = Start("CARDS");
            IVVPlugin plugin = host.Utility.EnumPlugins<IVVPlugin>().Single();
            Assert.Equal("サムネイルキャッシュの保存", plugin.PluginName);
            Assert.NotNull(plugin.PluginIcon);
            // The one plug-in object exports both IVVPlugin and IVVReceivable.
            Assert.Same(plugin, host.Utility.EnumPlugins<IVVReceivable>().Single());
            ThumbForm form = Assert.IsType<ThumbForm>(host.ActiveVVForm);
            Assert.Same(host.Utility, Get<IVVUtility>(form, "util"));
            Assert.Same(host.Table, Get<IFirebirdTable>(form, "table"));
            Assert.Equal("すべてのカードを表示", Get<ToolStripButton>(form, "tsShowAll").Text);
            Assert.Equal(DockStyle.Right, Get<VScrollBar>(form, "vsb").Dock);
            // Both dialogs must be constructible with no cards and no selection.
            Assert.Equal("印刷", new PrintForm(host.Table, "PICTURE", new ThumbnailData[0], new List<int>(), host.Utility).Text);
            Assert.Equal("保存中", new ProgressForm(host.Table, "PICTURE", folder, new ThumbnailData[0], new List<int>()).Text);
        }

        [Fact]
        public void ShowAll_LoadsEveryCardWithItsTitleOrNoImage()
        {
            ThumbForm form = ShowAll("CARDS");
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(form));
            Assert.Equal(new[] { "a.png", "b.png", "missing.png", "a.png", "b.png" }, Cache(form).Select(d => d.title));
            // Only card 3, whose missing.png does not exist, fails; its title still comes from the
            // column.
            Assert.Equal(new[] { false, false, true, false, false }, Cache(form).Select(d => d.loadfailed));
            // Pixel (5,5) of the scaled thumbnail keeps the red of a.png.
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)Cache(form)[0].image).GetPixel(5, 5).ToArgb());
        }

        [Fact]
        public void NoPictureAttribute_DisablesTheToolbarAndPaintsTheMessage()
        {
            ThumbForm form = Open("PLAIN");
            // With no PICTURE_FILENAME column the toolbar and scrollbar are off.
            Assert.False(form.MainToolStrip.Enabled);
            Assert.False(Get<VScrollBar>(form, "vsb").Enabled);
            using (Bitmap bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));
                // Paints into a bitmap and expects some dark pixel along the middle row, where the
                // message text is drawn.
                Assert.Contains(Enumerable.Range(0, bitmap.Width), x => bitmap.GetPixel(x, bitmap.Height / 2).GetBrightness() < 0.5);
            }
        }

        [Fact]
        public void KeywordSearch_ShowsTheMatchingCards()
        {
            ThumbForm form = Open("CARDS");
            Get<ToolStripTextBox>(form, "tsTxtKeyword").Text = "2024";
            Get<ToolStripButton>(form, "tsBtnQuick").PerformClick();
            Loaded(form);
            // 2024 occurs only in the SHOT values of cards 1 and 2.
            Assert.Equal(new[] { 1, 2 }, Ids(form));

            // A query that fails, a word against a timestamp column, is shown and the grid stays.
            Sql("ALTER TABLE EMBED ADD SHOT TIMESTAMP", "COMMENT ON COLUMN EMBED.SHOT IS 'PICTURE_DATETIME'",
                "UPDATE EMBED SET SHOT = '2024-01-01 10:00:00'");
            ThumbForm embed = Open("EMBED");
            // Putting card 2 in the grid first lets the test show that a failed search leaves the
            // grid as it was.
            embed.ReceiveCard(new[] { 2 });
            String message = null;
            // msgbox_text is a private field of Mono's message box form, read here after the box
            // is closed.
            Answer(box => { box.Close(); message = Get<String>(box, "msgbox_text"); });
            Get<ToolStripTextBox>(embed, "tsTxtKeyword").Text = "abc";
            Get<ToolStripButton>(embed, "tsBtnQuick").PerformClick();
            Until(() => message != null);
            Assert.Contains("conversion error", message);
            Assert.Equal(new[] { 2 }, Ids(embed));
        }

        [Fact]
        public void ThumbnailSize_SliderStepsAndDragsAndTheGridFollows()
        {
            ThumbForm form = ShowAll("CARDS");
            SliderBox slider = Get<ToolStripTrackBar>(form, "tsTrackSize").TrackBar;
            // At the default slider value of 128 the pitch is 134, so x = 145 falls in column
            // (145-5)/134 = 1.
            Assert.Equal(1, Call(form, "GetIndexFromPosition", new Point(5 + 140, 20)));

            // A press outside the slider's thumb moves the value by 10 toward the press: first 128
            // to 138, then back to 128.
            Call(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, slider.ClientSize.Width - 1, 5, 0));
            Assert.Equal(138, slider.Value);
            Call(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 5, 0));
            Assert.Equal(128, slider.Value);

            Rectangle thumb = Get<Rectangle>(slider, "thumb_rc");
            Call(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, thumb.X + 2, thumb.Y + 2, 0));
            // Dragging the thumb to the right edge sets the maximum of 256.
            Call(slider, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, slider.ClientSize.Width, 5, 0));
            Call(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, slider.ClientSize.Width, 5, 0));
            Assert.Equal(256, slider.Value);
            // At 256 the pitch is 262, so the same point now lies in column 0.
            Assert.Equal(0, Call(form, "GetIndexFromPosition", new Point(5 + 140, 20)));
            slider.Value = 250;
            // A step of 10 up from 250 stops at the maximum of 256.
            Call(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, slider.ClientSize.Width - 1, 5, 0));
            Assert.Equal(256, slider.Value);
        }

        [Fact]
        public void Scrolling_WheelScrollsRowsAndTheScrollbarIsDisabledWhenAllFit()
        {
            ThumbForm form = Open("CARDS");
            VScrollBar vsb = Get<VScrollBar>(form, "vsb");
            // Sixty IDs that are not in the table still fill more rows than fit, which enables the
            // scrollbar.
            form.ReceiveCard(Enumerable.Range(100, 60).ToArray());
            Assert.True(vsb.Enabled);
            // One wheel notch down (delta -120) moves the scrollbar value to 120.
            Call(form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
            Assert.Equal(120, vsb.Value);

            form.ReceiveCard(new[] { 1, 2 });
            // Two cards fit on one screen, so the scrollbar is disabled and its value goes back to
            // 0.
            Assert.False(vsb.Enabled);
            Assert.Equal(0, vsb.Value);
        }

        [Fact]
        public void Selection_ClickCtrlShiftAndSelectAllDriveTheMenus()
        {
            ThumbForm form = ShowAll("CARDS");
            // With nothing selected, neither Print nor Save is enabled.
            Assert.Equal((EnableType)0, form.EnableMenus);

            Click(form, 0);
            Click(form, 2, Keys.Control);
            Assert.Equal(new[] { 0, 2 }, Selected(form));
            Assert.Equal(EnableType.PRINT | EnableType.SAVE, form.EnableMenus);
            // Control+click on a selected cell removes it from the selection.
            Click(form, 0, Keys.Control);
            Assert.Equal(new[] { 2 }, Selected(form));
            Click(form, 4, Keys.Shift);
            // After that removal, a Shift+click on position 4 selects positions 2 to 4.
            Assert.Equal(new[] { 2, 3, 4 }, Selected(form));
            Click(form, 1);
            // A plain click replaces the whole selection, and each cell's selected flag follows
            // selectedindex.
            Assert.Equal(new[] { false, true, false, false, false }, Cache(form).Select(d => d.selected));

            // ProcessDialogKey returns true for Control+A, which selects every cell.
            Assert.True((bool)Call(form, "ProcessDialogKey", Keys.Control | Keys.A));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Selected(form));
            Assert.All(Cache(form), d => Assert.True(d.selected));
        }

        [Fact]
        public void SendCards_NewFormAndOpenFormReceiveTheSelectedIds()
        {
            ThumbForm form = ShowAll("CARDS");
            HostForm host = (HostForm)form.TopLevelControl;
            Click(form, 1);
            Click(form, 3, Keys.Control);
            // The context menu has a single transfer item, named with the receiving plug-in's name
            // through the host's str_Transfer format.
            ToolStripMenuItem transfer = Get<ContextMenuStrip>(form, "cmenu").Items.OfType<ToolStripMenuItem>().Single();
            Assert.Equal("サムネイルキャッシュの保存 へ転送", transfer.Text);

            // The first drop-down entry creates a new form, which becomes the active tab. The
            // cards at positions 1 and 3 (IDs 2 and 4) arrive in it as 4, 2.
            transfer.DropDownItems[0].PerformClick();
            ThumbForm other = (ThumbForm)host.ActiveVVForm;
            Assert.NotSame(form, other);
            Assert.Equal(new[] { 4, 2 }, Ids(other));

            Click(form, 4);
            // Opening the submenu again rebuilds its entries, now including the open form as the
            // third entry, tagged with that form.
            Call(form, "OnOpeningReciveForm", transfer, EventArgs.Empty);
            Assert.Equal(3, transfer.DropDownItems.Count);
            Assert.Same(other, transfer.DropDownItems[2].Tag);
            transfer.DropDownItems[2].PerformClick();
            // Sending card 5 to the open form replaces that form's grid.
            Assert.Equal(new[] { 5 }, Ids(other));
        }

        [Fact]
        public void ReceiveCard_ReplacesTheGrid()
        {
            ThumbForm form = ShowAll("CARDS");
            form.ReceiveCard(new[] { 2, 1 });
            Loaded(form);
            // The cards keep the order they were received in, not ID order.
            Assert.Equal(new[] { 2, 1 }, Ids(form));
            Assert.Equal(new[] { "b.png", "a.png" }, Cache(form).Select(d => d.title));
        }

        [Fact]
        public void NotifyUpdate_ReloadsAnInsertedCardAndMarksADeletedOne()
        {
            HostForm host = Start("CARDS");
            ThumbForm form = (ThumbForm)host.ActiveVVForm;
            form.ReceiveCard(new[] { 1, 9 });
            Loaded(form);
            // Card 9 does not exist yet, so loading it fails.
            Assert.True(Cache(form)[1].loadfailed);

            Exec("INSERT INTO CARDS (ID, PICTURE) VALUES (@p0, @p1)", 9, "b.png");
            // An INSERT notice for card 9 reloads its cell, now that the row exists.
            form.NotifyUpdate(UpdateType.INSERT, host.Table, 9);
            Loaded(form);
            Assert.NotNull(Cache(form)[1].image);

            // A notice about another table is ignored, and an UPDATE notice leaves the image in
            // place.
            form.NotifyUpdate(UpdateType.DELETE, new FirebirdTable(database, "EMBED", host.Utility), 1);
            form.NotifyUpdate(UpdateType.UPDATE, host.Table, 1);
            Assert.NotNull(Cache(form)[0].image);
            form.NotifyUpdate(UpdateType.DELETE, host.Table, 1);
            // A DELETE notice for this table clears the cell at once, with no wait for loading,
            // and marks it as failed.
            Assert.Null(Cache(form)[0].image);
            Assert.True(Cache(form)[0].loadfailed);
        }

        [Theory]
        [InlineData("CARDS", false)]
        [InlineData("EMBED", true)]
        public void SaveOne_WritesThePictureToTheChosenFile(String table, bool saveas)
        {
            ThumbForm form = ShowAll(table);
            Click(form, 0);
            String target = Path.Combine(folder, "saved.png");
            Answer(FileName(target));
            form.OnClickSave(saveas);
            // Card 1's picture is red in both tables: the file a.png for CARDS, and the BINARY
            // blob for EMBED rather than its green THUMB.
            Assert.Equal(red, File.ReadAllBytes(target));
        }

        [Fact]
        public void SaveSeveral_WritesEachEmbeddedPictureIntoTheFolder()
        {
            // Without a companion table the query fails: the error is shown, then the progress form closes.
            ThumbForm cards = ShowAll("CARDS");
            Call(cards, "ProcessDialogKey", Keys.Control | Keys.A);
            String message = null;
            // The first dialog is accepted as shown, and the message box that follows is closed
            // after its text is read.
            Answer(Accept, box => { box.Close(); message = Get<String>(box, "msgbox_text"); });
            cards.OnClickSave(false);
            // CARDS has no CARDS$PICTURE companion table, and the error message names it.
            Assert.Contains("CARDS$PICTURE", message);

            ThumbForm form = ShowAll("EMBED");
            Call(form, "ProcessDialogKey", Keys.Control | Keys.A);
            Answer(Accept);
            form.OnClickSave(false);
            // Accepting the dialog as shown writes each card's BINARY into the fixture's folder,
            // under the file name from its PICTURE column.
            Assert.Equal(red, File.ReadAllBytes(Path.Combine(folder, "scan1.png")));
            Assert.Equal(blue, File.ReadAllBytes(Path.Combine(folder, "scan2.png")));
        }

        [Fact]
        public void Print_PrintsTheSelectedCardsToThePrinter()
        {
            ThumbForm form = ShowAll("CARDS");
            Call(form, "ProcessDialogKey", Keys.Control | Keys.A);
            int pages = 0;
            Answer(dialog =>
            {
                // The print dialog step sets two pictures across and titles on, prints, and then
                // closes the dialog. A second dialog after that is accepted.
                Get<NumericUpDown>(dialog, "numHorz").Value = 2;
                Get<CheckBox>(dialog, "chkTitle").Checked = true;
                // p is read when printing ends, so p+1 is the number of pages printed; for the
                // five cards this is 3.
                Get<System.Drawing.Printing.PrintDocument>(dialog, "pdoc").EndPrint += delegate { pages = Get<int>(dialog, "p") + 1; };
                Get<Button>(dialog, "btnPrint").PerformClick();
                dialog.Close();
            }, Accept);
            form.OnClickPrint();
            Assert.Equal(3, pages);
        }
    }
}
