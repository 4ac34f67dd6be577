using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using EvreMex.Plugin.Thumbnail.Properties;

namespace EvreMex.Plugin.Thumbnail
{
    partial class ThumbForm
    {
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true、破棄しない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ThumbForm));
            this.vsb = new System.Windows.Forms.VScrollBar();
            this.tsTxtKeyword = new System.Windows.Forms.ToolStripTextBox();
            this.tsBtnQuick = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tool = new System.Windows.Forms.ToolStrip();
            this.tsShowAll = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.cmenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tool.SuspendLayout();
            this.SuspendLayout();
            // 
            // vsb
            // 
            resources.ApplyResources(this.vsb, "vsb");
            this.vsb.Name = "vsb";
            this.vsb.ValueChanged += new System.EventHandler(this.vsb_ValueChanged);
            // 
            // tsTxtKeyword
            // 
            this.tsTxtKeyword.Name = "tsTxtKeyword";
            resources.ApplyResources(this.tsTxtKeyword, "tsTxtKeyword");
            // 
            // tsBtnQuick
            // 
            this.tsBtnQuick.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.tsBtnQuick, "tsBtnQuick");
            this.tsBtnQuick.Name = "tsBtnQuick";
            this.tsBtnQuick.Click += new System.EventHandler(this.tsBtnQuick_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // tool
            // 
            this.tool.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsShowAll,
            this.toolStripSeparator2,
            this.tsTxtKeyword,
            this.tsBtnQuick,
            this.toolStripSeparator1});
            resources.ApplyResources(this.tool, "tool");
            this.tool.Name = "tool";
            // 
            // tsShowAll
            // 
            this.tsShowAll.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsShowAll.Image = global::EvreMex.Plugin.Thumbnail.Properties.Resources.showall;
            this.tsShowAll.Name = "tsShowAll";
            resources.ApplyResources(this.tsShowAll, "tsShowAll");
            this.tsShowAll.Click += new System.EventHandler(this.tsShowAll_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // cmenu
            // 
            this.cmenu.Name = "cmenu";
            resources.ApplyResources(this.cmenu, "cmenu");
            // 
            // ThumbForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.tool);
            this.Controls.Add(this.vsb);
            this.DoubleBuffered = true;
            this.Name = "ThumbForm";
            this.ShowIcon = false;
            this.tool.ResumeLayout(false);
            this.tool.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private VScrollBar vsb;
        private ToolStripTextBox tsTxtKeyword;
        private ToolStripButton tsBtnQuick;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStrip tool;
        private ContextMenuStrip cmenu;
        private ToolStripButton tsShowAll;
        private ToolStripSeparator toolStripSeparator2;


    }
}
