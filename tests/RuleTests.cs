using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EvreMex.Host;
using Xunit;

namespace EvreMex.Plugin.Thumbnail.Tests
{
    /// <summary>The rules that the jobs rest on: the keyword query, the selection and the print layout.</summary>
    public class RuleTests : Fixture
    {
        /// <summary>SHOT is TEXT and LON a text BLOB, matched by LIKE with ' % _ \ taken literally; LAT is VARYING, matched whole.</summary>
        [Theory]
        [InlineData("35.1", new[] { 1, 3 })]
        [InlineData("35", new int[0])]
        [InlineData("03-01", new[] { 3 })]
        [InlineData("100%", new[] { 1 })]
        [InlineData("t_s", new[] { 2 })]
        [InlineData("O'Neil \\", new[] { 3 })]
        public void KeywordSearch_MatchesEachColumnByItsType(String keyword, int[] ids)
        {
            ThumbForm form = Open("CARDS");
            Get<ToolStripTextBox>(form, "tsTxtKeyword").Text = keyword;
            Get<ToolStripButton>(form, "tsBtnQuick").PerformClick();
            Until(() => Cache(form) != null);
            Assert.Equal(ids, Ids(form));
        }

        [Fact]
        public void KeywordSearch_IsDisabledWithoutDateOrLocation()
        {
            ThumbForm form = Open("EMBED");
            Assert.True(form.MainToolStrip.Enabled);
            Assert.False(Get<ToolStripTextBox>(form, "tsTxtKeyword").Enabled);
            Assert.False(Get<ToolStripButton>(form, "tsBtnQuick").Enabled);
        }

        [Fact]
        public void Selection_StartsEmptyWithEachNewList()
        {
            ThumbForm form = ShowAll("CARDS");
            Click(form, 4);
            Get<ToolStripTextBox>(form, "tsTxtKeyword").Text = "2024";
            Get<ToolStripButton>(form, "tsBtnQuick").PerformClick();
            Until(() => Cache(form).Length == 2);
            Assert.Empty(Selected(form));
            Assert.Equal((EnableType)0, form.EnableMenus);

            Click(form, 1);
            form.ReceiveCard(new[] { 3, 4, 5 });
            Assert.Empty(Selected(form));
        }

        /// <summary>Loaders still waiting on the database when a search replaces the grid write into their own cards.</summary>
        [Fact]
        public void NewList_RunningLoadersKeepToTheirOwnCards()
        {
            HostForm host = Start("CARDS");
            ThumbForm form = (ThumbForm)host.ActiveVVForm;
            object connection = Get<object>(host.Table, "connection");
            Monitor.Enter(connection);
            form.ReceiveCard(new[] { 2, 1 });
            Until(() => Get<System.Collections.ICollection>(form, "threaddata").Count == 2);
            List<ThumbnailData> found = new[] { 1, 2 }.Select(id => new ThumbnailData { index = id }).ToList();
            Call(form, "OnCompleteGetThumbnailIndexes", new object(), new RunWorkerCompletedEventArgs(found, null, false));
            Monitor.Exit(connection);
            Until(() => { form.Invalidate(); return Cache(form).All(d => d.image != null); });
            Assert.Equal(new[] { "a.png", "b.png" }, Cache(form).Select(d => d.title));
        }

        [Fact]
        public void ShiftClick_LeavesOnlyTheNewRangeHighlighted()
        {
            ThumbForm form = ShowAll("CARDS");
            Click(form, 0);
            Click(form, 3, Keys.Shift);
            Click(form, 1, Keys.Shift);
            Assert.Equal(new[] { 1, 2, 3 }, Selected(form));
            Assert.Equal(new[] { false, true, true, true, false }, Cache(form).Select(d => d.selected));
        }

        /// <summary>Clicks map to the columns as they are drawn, also below one cell's width.</summary>
        [Theory]
        [InlineData(414, 2)]
        [InlineData(100, 1)]
        public void Click_SelectsTheCardDrawnUnderIt(int width, int columns)
        {
            ThumbForm form = ShowAll("CARDS");
            form.Dock = DockStyle.None;
            form.ClientSize = new Size(width, 600);
            Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 20, 5 + 150 + 20, 0));
            Assert.Equal(new[] { columns }, Selected(form));
        }

        /// <summary>
        /// Pages of a columns x rows grid: cards fill the pages in turn, and the last page ends the job.
        /// Each run starts at the first page, as the preview window's print button starts one after the preview.
        /// </summary>
        [Theory]
        [InlineData(2, 2, 5, 2)]
        [InlineData(2, 2, 4, 1)]
        public void Print_LaysTheCardsOutOnPages(int columns, int rows, int cards, int pages)
        {
            HostForm host = Start("CARDS");
            ThumbnailData[] data = Enumerable.Range(1, 5).Select(id => new ThumbnailData { index = id }).ToArray();
            PrintForm form = new PrintForm(host.Table, "PICTURE", data, Enumerable.Range(0, cards).ToList(), host.Utility);
            Get<NumericUpDown>(form, "numHorz").Value = columns;
            Get<NumericUpDown>(form, "numVert").Value = rows;
            Assert.Equal(pages, Preview(form).Length);
            Assert.Equal(pages, Preview(form).Length);
        }

        /// <summary>With titles a band at the bottom of the cell holds the title, and the picture stays above it.</summary>
        [Fact]
        public void Print_TitleBandHoldsTheTitleBelowThePicture()
        {
            HostForm host = Start("CARDS");
            PrintForm form = new PrintForm(host.Table, "PICTURE", new[] { new ThumbnailData { index = 1 } }, new List<int> { 0 }, host.Utility);
            Get<CheckBox>(form, "chkTitle").Checked = true;
            using (Bitmap page = new Bitmap(Preview(form).Single().Image))
            {
                List<Point> red = new List<Point>(), dark = new List<Point>();
                for (int y = 0; y < page.Height; y++)
                    for (int x = 0; x < page.Width; x += 2)
                    {
                        Color c = page.GetPixel(x, y);
                        if (c.R > 200 && c.G < 100)
                            red.Add(new Point(x, y));
                        else if (c.R < 100 && c.G < 100 && c.B < 100)
                            dark.Add(new Point(x, y));
                    }
                Assert.NotEmpty(red);
                Assert.NotEmpty(dark);
                Assert.True(dark.Min(p => p.Y) > red.Max(p => p.Y));
            }
        }

        private static PreviewPageInfo[] Preview(PrintForm form)
        {
            PrintDocument pdoc = Get<PrintDocument>(form, "pdoc");
            PreviewPrintController controller = new PreviewPrintController();
            pdoc.PrintController = controller;
            pdoc.Print();
            return controller.GetPreviewPageInfo();
        }
    }
}
