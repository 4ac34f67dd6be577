// Stand-in for the host program's plug-in library (not this project's code): the plug-in
// contracts and data types that the thumbnail plug-in uses, and nothing more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvreMex.Plugin
{
    public interface IVVPlugin
    {
        String PluginName { get; }
        Image PluginIcon { get; }
        UserControl SidePanel { get; }
        void GetUtility(IVVUtility util);
    }

    public interface IVVCardFormPlugin
    {
        IVVForm CreateVVForm(TreeNode pnode, IFirebirdTable table);
    }

    public interface IVVReceivable
    {
        bool SingleReceive { get; }
        Type FormType { get; }
    }

    public interface IVVForm
    {
        ToolStrip MainToolStrip { get; }
        ToolStrip SubToolStrip { get; }
        StatusStrip StatusStrip { get; }
        TreeNode ProjectNode { get; }
        EnableType EnableMenus { get; }
        void OnClickPrint();
        void OnClickSave(bool saveas);
    }

    public interface IReceiveCard
    {
        void ReceiveCard(int[] indexes);
    }

    public interface INotifyUpdate
    {
        void NotifyUpdate(UpdateType type, IFirebirdTable ftable, params object[] param);
    }

    public interface IVVUtility
    {
        String ToAbsolutePath(String editPath, String name);
        IEnumerable<T> EnumPlugins<T>();
        IEnumerable<T> EnumTarget<T>(TreeNode node, bool samePatient);
        IVVForm AppendNewPluginForm(IFirebirdTable table, TreeNode patient, IVVCardFormPlugin plugin);
        Image ExtractImage(String path, Size size);
        Rectangle GetThumbnailRect(Rectangle rect, Size size);
        Rectangle GetPictureRect(Rectangle rect, Size size);
        String GetShortcutTypeName(Shortcut shortcut);
    }

    public interface IFirebirdTable
    {
        String TableName { get; }
        String EditPath { get; }
        IFirebird IFirebird { get; }
        FbFieldData[] GetTableFields();
        Dictionary<DBAttrType, String> GetAttributedParts(DBAttrType mask);
        IList<DBAttributedData> GetAttributedValue(DBAttrType type, int from, int to);
    }

    public interface IFirebird
    {
        object ExecScalar(String sql);
        IFbResult ExecCommand(String sql);
        bool ExistTable(String name);
    }

    /// <summary>Rows as Hashtables keyed by column name.</summary>
    public interface IFbResult : IEnumerable
    {
        void Close();
    }

    public class FbFieldData
    {
        public String fieldname;
        public String type;
        public int blobtype;
    }

    public class DBAttributedData
    {
        public Image thumbnail;
        public String title;
    }

    /// <summary>Attributes named by a column's description; PICTURE covers every PICTURE_* part.</summary>
    [Flags]
    public enum DBAttrType
    {
        ID = 1,
        PICTURE_FILENAME = 2,
        PICTURE_THUMBNAIL = 4,
        PICTURE_DATETIME = 8,
        PICTURE_LATITUDE = 16,
        PICTURE_LONGITUDE = 32,
        PICTURE = PICTURE_FILENAME | PICTURE_THUMBNAIL | PICTURE_DATETIME | PICTURE_LATITUDE | PICTURE_LONGITUDE,
    }

    public enum UpdateType
    {
        INSERT,
        UPDATE,
        DELETE,
    }

    [Flags]
    public enum EnableType
    {
        PRINT = 1,
        SAVE = 2,
    }
}
