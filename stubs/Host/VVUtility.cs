// Stand-in for the host program's utility (not this project's code): plug-ins loaded with MEF from
// the program's folder, the forms open under a patient node, and the picture helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvreMex.Plugin;

namespace EvreMex.Host
{
    public class VVUtility : IVVUtility
    {
        private readonly HostForm host;
        private readonly CompositionContainer container =
            new CompositionContainer(new DirectoryCatalog(Path.GetDirectoryName(typeof(VVUtility).Assembly.Location)));

        public VVUtility(HostForm host)
        {
            this.host = host;
        }

        /// <summary>A relative name is taken from the folder of editPath; a rooted one as it is.</summary>
        public String ToAbsolutePath(String editPath, String name)
        {
            return Path.Combine(Path.GetDirectoryName(editPath), name);
        }

        public IEnumerable<T> EnumPlugins<T>()
        {
            return container.GetExportedValues<T>();
        }

        /// <summary>The open forms under the patient node of node that are T.</summary>
        public IEnumerable<T> EnumTarget<T>(TreeNode node, bool samePatient)
        {
            foreach (TreeNode child in node.Parent.Nodes)
                if (child.Tag is T)
                    yield return (T)child.Tag;
        }

        /// <summary>The plug-in's new form for table, under a new node of patient, shown in the host.</summary>
        public IVVForm AppendNewPluginForm(IFirebirdTable table, TreeNode patient, IVVCardFormPlugin plugin)
        {
            TreeNode node = patient.Nodes.Add(string.Format("{0} {1}", ((IVVPlugin)plugin).PluginName, patient.Nodes.Count + 1));
            IVVForm form = plugin.CreateVVForm(node, table);
            node.Tag = form;
            host.ShowVVForm(form, node.Text, ((IVVPlugin)plugin).PluginIcon);
            return form;
        }

        /// <summary>The picture file scaled to fit size, or null when it cannot be read.</summary>
        public Image ExtractImage(String path, Size size)
        {
            try
            {
                using (Image image = Image.FromFile(path))
                    return new Bitmap(image, GetPictureRect(new Rectangle(Point.Empty, size), image.Size).Size);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>size fitted into rect with its aspect ratio kept, centred.</summary>
        public Rectangle GetThumbnailRect(Rectangle rect, Size size)
        {
            double scale = Math.Min((double)rect.Width / size.Width, (double)rect.Height / size.Height);
            int width = (int)(size.Width * scale);
            int height = (int)(size.Height * scale);
            return new Rectangle(rect.X + (rect.Width - width) / 2, rect.Y + (rect.Height - height) / 2, width, height);
        }

        public Rectangle GetPictureRect(Rectangle rect, Size size)
        {
            return GetThumbnailRect(rect, size);
        }

        public String GetShortcutTypeName(Shortcut shortcut)
        {
            return shortcut == Shortcut.CtrlA ? "SelectAll" : shortcut.ToString();
        }
    }
}
