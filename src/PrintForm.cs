/*
 * Prints the selected thumbnails as a grid of cards, horz by vert per page, with an optional
 * caption under each. The page setup, preview and print dialogs share one PrintDocument, so page
 * setup choices feed both preview and printing. Each run fires BeginPrint, which rewinds the page
 * counter, then PrintPage once per page. A card's picture comes either as a blob from the
 * companion table or from a file path stored in the attribute column.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using EvreMex.Plugin;

using System.Diagnostics;

namespace EvreMex.Plugin.Thumbnail
{
	public class PrintForm : Form {
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label lblPage1;
		private System.Windows.Forms.NumericUpDown numHorz;
		private System.Windows.Forms.Label lblPage2;
		private System.Windows.Forms.NumericUpDown numVert;
		private System.Windows.Forms.Label lblHorz;
		private System.Windows.Forms.Label lblVert;
		private System.Windows.Forms.CheckBox chkMargin;
		private System.Windows.Forms.Button btnPageSetting;
		private System.Windows.Forms.Button btnPreview;
		private System.Windows.Forms.Button btnPrint;

		private PageSetupDialog page;
		private PrintPreviewDialog preview;
		private PrintDialog print;
		private PrintDocument pdoc;

		private System.Windows.Forms.CheckBox chkTitle;
		private System.Windows.Forms.Label lblNumCards;

		private string pct_name;
		private ThumbnailData[] tdata;
		private List<int> sellist;
		private IFirebirdTable table;
		private IVVUtility util;

		private bool embed;
		/// <summary>
		/// Zero-based page counter. PrintPage advances it, and BeginPrint resets it to 0 at the start
		/// of every print run, the preview window's own print button included.
		/// </summary>
		private int p;

		/// <summary>
		/// クリーンアップ処理
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintForm));
			this.lblPage1 = new System.Windows.Forms.Label();
			this.numHorz = new System.Windows.Forms.NumericUpDown();
			this.lblPage2 = new System.Windows.Forms.Label();
			this.numVert = new System.Windows.Forms.NumericUpDown();
			this.lblHorz = new System.Windows.Forms.Label();
			this.lblVert = new System.Windows.Forms.Label();
			this.chkMargin = new System.Windows.Forms.CheckBox();
			this.btnPageSetting = new System.Windows.Forms.Button();
			this.btnPreview = new System.Windows.Forms.Button();
			this.btnPrint = new System.Windows.Forms.Button();
			this.page = new System.Windows.Forms.PageSetupDialog();
			this.pdoc = new System.Drawing.Printing.PrintDocument();
			this.preview = new System.Windows.Forms.PrintPreviewDialog();
			this.print = new System.Windows.Forms.PrintDialog();
			this.chkTitle = new System.Windows.Forms.CheckBox();
			this.lblNumCards = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.numHorz)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numVert)).BeginInit();
			this.SuspendLayout();
			// 
			// lblPage1
			// 
			this.lblPage1.AccessibleDescription = null;
			this.lblPage1.AccessibleName = null;
			resources.ApplyResources(this.lblPage1, "lblPage1");
			this.lblPage1.Font = null;
			this.lblPage1.Name = "lblPage1";
			// 
			// numHorz
			// 
			this.numHorz.AccessibleDescription = null;
			this.numHorz.AccessibleName = null;
			resources.ApplyResources(this.numHorz, "numHorz");
			this.numHorz.Font = null;
			this.numHorz.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
			this.numHorz.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numHorz.Name = "numHorz";
			this.numHorz.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// lblPage2
			// 
			this.lblPage2.AccessibleDescription = null;
			this.lblPage2.AccessibleName = null;
			resources.ApplyResources(this.lblPage2, "lblPage2");
			this.lblPage2.Font = null;
			this.lblPage2.Name = "lblPage2";
			// 
			// numVert
			// 
			this.numVert.AccessibleDescription = null;
			this.numVert.AccessibleName = null;
			resources.ApplyResources(this.numVert, "numVert");
			this.numVert.Font = null;
			this.numVert.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numVert.Name = "numVert";
			this.numVert.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// lblHorz
			// 
			this.lblHorz.AccessibleDescription = null;
			this.lblHorz.AccessibleName = null;
			resources.ApplyResources(this.lblHorz, "lblHorz");
			this.lblHorz.Font = null;
			this.lblHorz.Name = "lblHorz";
			// 
			// lblVert
			// 
			this.lblVert.AccessibleDescription = null;
			this.lblVert.AccessibleName = null;
			resources.ApplyResources(this.lblVert, "lblVert");
			this.lblVert.Font = null;
			this.lblVert.Name = "lblVert";
			// 
			// chkMargin
			// 
			this.chkMargin.AccessibleDescription = null;
			this.chkMargin.AccessibleName = null;
			resources.ApplyResources(this.chkMargin, "chkMargin");
			this.chkMargin.BackgroundImage = null;
			this.chkMargin.Checked = true;
			this.chkMargin.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkMargin.Font = null;
			this.chkMargin.Name = "chkMargin";
			this.chkMargin.UseVisualStyleBackColor = true;
			// 
			// btnPageSetting
			// 
			this.btnPageSetting.AccessibleDescription = null;
			this.btnPageSetting.AccessibleName = null;
			resources.ApplyResources(this.btnPageSetting, "btnPageSetting");
			this.btnPageSetting.BackgroundImage = null;
			this.btnPageSetting.Font = null;
			this.btnPageSetting.Name = "btnPageSetting";
			this.btnPageSetting.UseVisualStyleBackColor = true;
			this.btnPageSetting.Click += new System.EventHandler(this.btnPageSetting_Click);
			// 
			// btnPreview
			// 
			this.btnPreview.AccessibleDescription = null;
			this.btnPreview.AccessibleName = null;
			resources.ApplyResources(this.btnPreview, "btnPreview");
			this.btnPreview.BackgroundImage = null;
			this.btnPreview.Font = null;
			this.btnPreview.Name = "btnPreview";
			this.btnPreview.UseVisualStyleBackColor = true;
			this.btnPreview.Click += new System.EventHandler(this.btnPreview_Click);
			// 
			// btnPrint
			// 
			this.btnPrint.AccessibleDescription = null;
			this.btnPrint.AccessibleName = null;
			resources.ApplyResources(this.btnPrint, "btnPrint");
			this.btnPrint.BackgroundImage = null;
			this.btnPrint.Font = null;
			this.btnPrint.Name = "btnPrint";
			this.btnPrint.UseVisualStyleBackColor = true;
			this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
			// 
			// page
			// 
			this.page.Document = this.pdoc;
			// 
			// pdoc
			// 
			this.pdoc.BeginPrint += new System.Drawing.Printing.PrintEventHandler(this.pdoc_BeginPrint);
			this.pdoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.pdoc_PrintPage);
			// 
			// preview
			// 
			this.preview.AccessibleDescription = null;
			this.preview.AccessibleName = null;
			resources.ApplyResources(this.preview, "preview");
			this.preview.BackgroundImage = null;
			this.preview.Document = this.pdoc;
			this.preview.Font = null;
			this.preview.Name = "preview";
			// 
			// print
			// 
			this.print.Document = this.pdoc;
			this.print.UseEXDialog = true;
			// 
			// chkTitle
			// 
			this.chkTitle.AccessibleDescription = null;
			this.chkTitle.AccessibleName = null;
			resources.ApplyResources(this.chkTitle, "chkTitle");
			this.chkTitle.BackgroundImage = null;
			this.chkTitle.Font = null;
			this.chkTitle.Name = "chkTitle";
			this.chkTitle.UseVisualStyleBackColor = true;
			// 
			// lblNumCards
			// 
			this.lblNumCards.AccessibleDescription = null;
			this.lblNumCards.AccessibleName = null;
			resources.ApplyResources(this.lblNumCards, "lblNumCards");
			this.lblNumCards.Font = null;
			this.lblNumCards.Name = "lblNumCards";
			// 
			// PrintForm
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.lblNumCards);
			this.Controls.Add(this.btnPrint);
			this.Controls.Add(this.btnPreview);
			this.Controls.Add(this.btnPageSetting);
			this.Controls.Add(this.chkTitle);
			this.Controls.Add(this.chkMargin);
			this.Controls.Add(this.numVert);
			this.Controls.Add(this.lblPage2);
			this.Controls.Add(this.numHorz);
			this.Controls.Add(this.lblVert);
			this.Controls.Add(this.lblHorz);
			this.Controls.Add(this.lblPage1);
			this.Font = null;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = null;
			this.Name = "PrintForm";
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.numHorz)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numVert)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region public メソッド
		public PrintForm(IFirebirdTable table, string pct_name, ThumbnailData[] tdata, List<int> sellist, IVVUtility util) {
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			lblNumCards.Text = string.Format(Properties.Resources.strNumCards, sellist.Count);

			this.util = util;
			this.pct_name = pct_name;
			this.tdata = tdata;
			this.sellist = sellist;
			this.table = table;
			// Blobs are read only when a table named table name, "$", picture attribute name
			// exists; otherwise pictures come from the stored file paths.
			embed = table.IFirebird.ExistTable(table.TableName + "$" + pct_name);
		}
		#endregion

		#region コールバック
		private void btnPageSetting_Click(object sender, EventArgs e) {
			page.ShowDialog();
		}

		private void btnPrint_Click(object sender, EventArgs e) {
			if (print.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
				return;
			// Print raises BeginPrint and then PrintPage until HasMorePages is false; a cancelled
			// printer dialog prints nothing.
			pdoc.Print();
		}

		private void btnPreview_Click(object sender, EventArgs e) {
			preview.ClientSize = new Size(600, 800);
			preview.ShowDialog();
		}

		private void pdoc_BeginPrint(object sender, PrintEventArgs e) {
			p = 0;
		}

		#endregion

		#region private メソッド

		private int CentiToPixel(float cm, float dpi) {
			return (int)((cm * dpi) / 2.54f);
		}

		/// <summary>
		/// Converts hundredths of an inch, the unit of PaperSize and Margins, to pixels: 850 at 300
		/// dpi gives 2550.
		/// </summary>
		private int InchToPixel(int inch100, float dpi) {
			return (int)(dpi * inch100 / 100f);
		}
	private void pdoc_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e) {
		Graphics g = e.Graphics;

		g.PageUnit = GraphicsUnit.Pixel;

		Margins m;

		// A checked margin box gives zero margins. Unchecked, the page setup margins are cloned
		// before conversion, so the stored settings stay in hundredths of an inch.
		if (!chkMargin.Checked) {
			m = (Margins)page.PageSettings.Margins.Clone();
			m.Top = InchToPixel(m.Top, g.DpiY);
			m.Bottom = InchToPixel(m.Bottom, g.DpiY);
			m.Left = InchToPixel(m.Left, g.DpiY);
			m.Right = InchToPixel(m.Right, g.DpiY);
		}else {
			m = new Margins(0, 0, 0, 0);
		}


		Font f = null;
		StringFormat sf = StringFormat.GenericDefault;
		bool draw_title = chkTitle.Checked;
		int th=0;
		// With captions on, each cell gives up a 0.8 cm strip at the bottom for a centred caption
		// 0.6 cm high.
		if (draw_title) {
			th = CentiToPixel(0.8f, g.DpiY);
			f = new Font(FontFamily.GenericSansSerif, CentiToPixel(0.6f, g.DpiY), GraphicsUnit.Pixel);
			sf.Alignment = StringAlignment.Center;
			sf.LineAlignment = StringAlignment.Center;
		}

		int width = InchToPixel(page.PageSettings.PaperSize.Width, g.DpiY);
		int height = InchToPixel(page.PageSettings.PaperSize.Height, g.DpiY);
		if (page.PageSettings.Landscape) {
			int swp = width;
			width = height;
			height = swp;
		}

		int pwidth = width - m.Right - m.Left;
		int pheight = height - m.Top - m.Bottom;

		int horz = (int)numHorz.Value;
		int vert = (int)numVert.Value;

		int cardnum = horz * vert;

		int margin = CentiToPixel(0.2f, g.DpiY);

		string target;

		// The column is chosen from the full paper divided by the grid, margins ignored. A 2550 px
		// page split 4 ways gives 637 px, so the full image column is read; cells under 256 px on
		// either axis use the thumbnail column.
		Size size = new Size(width / horz, height / vert);
		if (size.Width < 256 || size.Height < 256)
			target = Thumbnail.STR_THUMB;
		else
			target = Thumbnail.STR_BINARY;

		string cmd;
		string title = null;

		bool end = false;
		int count = sellist.Count;
		for (int v = 0; v < vert; v++) {
			if(e.Cancel || end)
				break;
			int y = v * pheight / vert;
			for (int h = 0; h < horz; h++) {			
				if (e.Cancel)
					break;
				int x = h * pwidth / horz;

				Rectangle rect = new Rectangle(m.Left + x,
						m.Top + y,
						pwidth / horz, pheight / vert);

				// Index into sellist for this cell: a 3 by 2 grid (6 cards) on page p 1, row 1,
				// column 2 gives 6 + 3 + 2 = 11. Past the selection, the rest of the page stays
				// blank.
				int n = cardnum * p + v * horz + h;
				if (count <= n) {
					end = true;
					break;
				}

				int id = tdata[sellist[n]].index;
				if (draw_title) {
					IList<DBAttributedData> data= table.GetAttributedValue(DBAttrType.ID, id, id);
					if (!string.IsNullOrEmpty(data[0].title)) {
						title  = data[0].title;
					} else {
						title = id.ToString();
					}
				}

				Image image = null;
				MemoryStream ms =null;
				
				// A query or decode failure here is only written to debug output, and the cell is
				// left without a picture.
				if(embed) {
					try {
						cmd = string.Format( "SELECT {0} FROM {1}${2} WHERE {3}={4};",
								        target, table.TableName, pct_name, Thumbnail.STR_ID, id);
						byte[] buffer = table.IFirebird.ExecScalar(cmd) as byte[];
						if (buffer != null) {
							ms = new MemoryStream(buffer);
							// The stream stays open until the image is disposed, because GDI+
							// needs it for the image's lifetime.
							image = Image.FromStream(ms);
						}
					} catch (Exception err) {
						// ここには来ないはず・・・
						Debug.Print(err.StackTrace);
					}
				} else {
					cmd = string.Format( "SELECT {0} FROM {1} WHERE {2}={3};",
							pct_name, table.TableName, Thumbnail.STR_ID, id);
					string path = (string)table.IFirebird.ExecScalar(cmd);
					path = util.ToAbsolutePath(table.EditPath, path);

					try {
						image = Image.FromFile(path);
					} catch (Exception) {
						image = util.ExtractImage(path, size);
					}
				}
				// Reserves the caption strip; with titles off th is 0, so nothing is taken.
				rect.Height -= th;

				if (image != null) {
					// On a one-card page without a caption, the picture is turned a quarter when
					// its truncated aspect ratio differs from the printable area's. A 1600×1200
					// picture gives 1 and a portrait area gives 0, so it is rotated.
					if (vert == 1 && horz == 1 && title == null) {
						int a = (int)((float)image.Width / image.Height);
						int b = (int)((float)pwidth / pheight);
						if (a != b)	{
							image.RotateFlip(RotateFlipType.Rotate270FlipNone);
						}
					}
					Rectangle r = util.GetPictureRect(rect, image.Size);
					// Grid cells get a 0.2 cm gap on every side; a single card fills its fitted
					// rectangle.
					if (vert > 1 || horz > 1) {
						r.Inflate(-margin, -margin);
					}
					g.DrawImage(image, r,
						   new Rectangle(0, 0, image.Width, image.Height),
						   GraphicsUnit.Pixel);
					image.Dispose();
					if (ms != null)
						ms.Close();
				}
				if (title != null) {
					Rectangle r = rect;
					r.Y = rect.Bottom + 1;
					r.Height = th;
					g.DrawString(title, f, Brushes.Black, r, sf);
				}
			}
		}
		if (f != null)
			f.Dispose();
		// The last page is reached when the pages so far cover the selection. With 13 cards on a
		// 6-card grid this happens after pages 0, 1 and 2, since 13 <= 18; otherwise the counter
		// advances.
		if (count <= cardnum * (p + 1)) {
			e.HasMorePages = false;
			return;
		}

		p++;
		e.HasMorePages = true;
	}
		#endregion
	}
}
