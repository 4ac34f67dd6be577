// Stand-in for the host program's library resources (not this project's code): the texts and
// the image that the thumbnail plug-in takes from the host.
using System.Drawing;

namespace EvreMex.Plugin.Properties
{
    public static class Resources
    {
        public static string str_AllFilesFilter
        {
            get { return "すべてのファイル (*.*)|*.*"; }
        }

        /// <summary>A blank placeholder image.</summary>
        public static Bitmap img_Find
        {
            get { return new Bitmap(16, 16); }
        }

        /// <summary>Format taking the receiving plug-in's name.</summary>
        public static string str_Transfer
        {
            get { return "{0} へ転送"; }
        }

        public static string str_New
        {
            get { return "新規"; }
        }
    }
}
