/*
 * Copies each selected card's stored image blob into a folder on a background worker, which starts
 * once the form is shown. A progress bar tracks the cards, and Cancel stops the run between items.
 * The form closes itself when the worker ends, whether it finished, was cancelled or failed.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;

namespace EvreMex.Plugin.Thumbnail {
	public class ProgressForm : Form {
		#region Windows フォーム デザイナで生成されたコード
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ProgressBar pgb;
		private System.Windows.Forms.Button btnCancel;
		private System.ComponentModel.BackgroundWorker w;

		private string folder;
		private string pct_name;
		private ThumbnailData[] tdata;
		private List<int> sellist;
		private IFirebirdTable table;

		/// <summary>
		/// クリーンアップ処理
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressForm));
			this.pgb = new System.Windows.Forms.ProgressBar();
			this.btnCancel = new System.Windows.Forms.Button();
			this.w = new System.ComponentModel.BackgroundWorker();
			this.SuspendLayout();
			// 
			// pgb
			// 
			this.pgb.AccessibleDescription = null;
			this.pgb.AccessibleName = null;
			resources.ApplyResources(this.pgb, "pgb");
			this.pgb.BackgroundImage = null;
			this.pgb.Font = null;
			this.pgb.Name = "pgb";
			// 
			// btnCancel
			// 
			this.btnCancel.AccessibleDescription = null;
			this.btnCancel.AccessibleName = null;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.BackgroundImage = null;
			this.btnCancel.Font = null;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// w
			// 
			this.w.WorkerReportsProgress = true;
			this.w.WorkerSupportsCancellation = true;
			this.w.DoWork += new System.ComponentModel.DoWorkEventHandler(this.w_DoWork);
			this.w.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.w_ProgressChanged);
			this.w.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.w_RunWorkerCompleted);
			// 
			// ProgressForm
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.pgb);
			this.Font = null;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = null;
			this.Name = "ProgressForm";
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
		}
		#endregion

		#region public メソッド

		public ProgressForm(IFirebirdTable table, string pct_name, string folder,ThumbnailData[] tdata, List<int> sellist) {
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			this.pct_name = pct_name;
			this.folder = folder;
			this.tdata = tdata;
			this.sellist = sellist;
			this.table = table;
			// The bar's range is the number of selected cards, with one report per card.
			pgb.Maximum = sellist.Count;
		}

		#endregion

		#region override メソッド

		protected override void OnShown(EventArgs e) {
		    base.OnShown(e);
		    w.RunWorkerAsync();
		}

		#endregion

		#region コールバック

		private void w_DoWork(object sender, DoWorkEventArgs e) {
		    BackgroundWorker worker = (BackgroundWorker)sender;

			int cnt=0;
		    foreach (int n in sellist) {
		        // Cancellation is checked only between cards, so the card in progress is finished
		        // first.
		        if (worker.CancellationPending)
		            break;
		        worker.ReportProgress(cnt++);

		        IFbResult r = null;
		        try {
					// Joins the main table's attribute column, which holds a file path, with the
					// companion table's image column for one card. Cards with no companion row
					// write nothing.
					string cmd = string.Format(
						"SELECT M.{0} AS RM, S.{1} AS RS " +
						"FROM {2} AS M " +
						"INNER JOIN {2}${0} AS S " +
						"ON  M.{3} = S.{3} " +
						"WHERE M.{3}={4};",
					        pct_name, Thumbnail.STR_BINARY, table.TableName, Thumbnail.STR_ID, tdata[n].index);
		            r  = table.IFirebird.ExecCommand(cmd);
					foreach (Hashtable t in r) {
						// Each file takes the stored path's file name and is placed by plain
						// concatenation, so folder must end with a separator. An existing file of
						// the same name is overwritten.
						System.IO.File.WriteAllBytes(
							folder +  System.IO.Path.GetFileName((string)t["RM"]),
							t["RS"] as byte[]);
					}
				} finally {
					if (r != null)
						r.Close();
				}
		    }
		}

		private void w_ProgressChanged(object sender, ProgressChangedEventArgs e) {
		    pgb.Value = e.ProgressPercentage;
		}

		private void w_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
		    // A failed query or file write is shown before the form closes.
		    if (e.Error != null)
		        MessageBox.Show(e.Error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
		    Close();
		}

		private void btnCancel_Click(object sender, EventArgs e) {
		    if (w.IsBusy)
		        w.CancelAsync();
		}
		#endregion
	}
}
