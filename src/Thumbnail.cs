/*
 * Exports the thumbnail grid as a card form plugin through three contracts. The host must call
 * GetUtility before CreateVVForm, because the form's constructor uses the utility at once.
 * SingleReceive is false, so one form receives every sent ID.
 */
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Forms;

namespace EvreMex.Plugin.Thumbnail
{
    [Export(typeof(IVVReceivable))]
    [Export(typeof(IVVPlugin))]
    [Export(typeof(IVVCardFormPlugin))]
    public class Thumbnail : IVVCardFormPlugin, IVVPlugin, IVVReceivable
    {
        public String PluginName
        {
            get { return global::EvreMex.Plugin.Thumbnail.Properties.Resources.strPluginName; }
        }

        public Image PluginIcon
        {
            get { return global::EvreMex.Plugin.Thumbnail.Properties.Resources.icon; }
        }

        public UserControl SidePanel
        {
            get { return null; }
        }

        private IVVUtility util;

        public IVVForm CreateVVForm(TreeNode pnode, IFirebirdTable table)
        {
            return new ThumbForm(pnode, table, util);
        }

        public bool SingleReceive
        {
            get { return false; }
        }

        public Type FormType
        {
            get { return typeof(ThumbForm); }
        }

        public void GetUtility(IVVUtility util)
        {
            this.util = util;
        }

        /// <summary>
        /// Names of the ID column and of the companion table's binary column used in queries.
        /// </summary>
        public static readonly String STR_ID = "ID";
        public static readonly String STR_BINARY = "BINARY";
        public static readonly String STR_THUMB = "THUMB";
    }
}
