/*
 * One card's record: the id used in queries, its image, title and two flags.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvreMex.Plugin.Thumbnail {
	public class ThumbnailData {
		public int index;
		public Image image;
		public string title;
		public bool loadfailed;
		public bool selected;
	}
}
