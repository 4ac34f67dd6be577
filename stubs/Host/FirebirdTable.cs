// Stand-in for the host program's table classes (not this project's code): one table of a Firebird
// database opened embedded. Plug-ins query from several threads, so the one connection is used
// under a lock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using EvreMex.Plugin;
using FirebirdSql.Data.FirebirdClient;

namespace EvreMex.Host
{
    public class FirebirdTable : IFirebirdTable, IFirebird
    {
        private readonly FbConnection connection;
        private readonly IVVUtility util;
        private readonly String picture;
        private readonly bool embed;

        public FirebirdTable(String database, String tableName, IVVUtility util)
        {
            EditPath = Path.GetFullPath(database);
            TableName = tableName;
            this.util = util;
            connection = new FbConnection(ConnectionString(EditPath));
            connection.Open();
            GetAttributedParts(DBAttrType.PICTURE_FILENAME).TryGetValue(DBAttrType.PICTURE_FILENAME, out picture);
            embed = picture != null && ExistTable(TableName + "$" + picture);
        }

        public static String ConnectionString(String database)
        {
            FbConnectionStringBuilder builder = new FbConnectionStringBuilder();
            builder.Database = database;
            builder.ServerType = FbServerType.Embedded;
            builder.ClientLibrary = "libfbclient.so.2";
            builder.UserID = "SYSDBA";
            builder.Charset = "UTF8";
            return builder.ToString();
        }

        public String TableName { get; private set; }

        /// <summary>The database file, so that relative picture names resolve beside it.</summary>
        public String EditPath { get; private set; }

        public IFirebird IFirebird
        {
            get { return this; }
        }

        public object ExecScalar(String sql)
        {
            lock (connection)
                using (FbCommand command = new FbCommand(sql, connection))
                {
                    object value = command.ExecuteScalar();
                    return value is DBNull ? null : value;
                }
        }

        public IFbResult ExecCommand(String sql)
        {
            return Query(sql);
        }

        public bool ExistTable(String name)
        {
            return Query("SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @p0", name).Count > 0;
        }

        public FbFieldData[] GetTableFields()
        {
            List<FbFieldData> fields = new List<FbFieldData>();
            foreach (Hashtable row in Query(
                "SELECT TRIM(R.RDB$FIELD_NAME) AS NAME, TRIM(T.RDB$TYPE_NAME) AS TYPE_NAME, F.RDB$FIELD_SUB_TYPE AS SUB_TYPE " +
                "FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = R.RDB$FIELD_SOURCE " +
                "JOIN RDB$TYPES T ON T.RDB$FIELD_NAME = 'RDB$FIELD_TYPE' AND T.RDB$TYPE = F.RDB$FIELD_TYPE " +
                "WHERE R.RDB$RELATION_NAME = @p0", TableName))
            {
                FbFieldData field = new FbFieldData();
                field.fieldname = (String)row["NAME"];
                field.type = (String)row["TYPE_NAME"];
                field.blobtype = Convert.ToInt32(row["SUB_TYPE"] ?? 0);
                fields.Add(field);
            }
            return fields.ToArray();
        }

        /// <summary>
        /// Attribute to column name, for the columns whose description names an attribute within
        /// mask (COMMENT ON COLUMN CARDS.SHOT IS 'PICTURE_DATETIME').
        /// </summary>
        public Dictionary<DBAttrType, String> GetAttributedParts(DBAttrType mask)
        {
            Dictionary<DBAttrType, String> parts = new Dictionary<DBAttrType, String>();
            foreach (Hashtable row in Query(
                "SELECT TRIM(RDB$FIELD_NAME) AS NAME, RDB$DESCRIPTION AS DESCRIPTION FROM RDB$RELATION_FIELDS " +
                "WHERE RDB$RELATION_NAME = @p0 AND RDB$DESCRIPTION IS NOT NULL", TableName))
            {
                DBAttrType type;
                if (Enum.TryParse(((String)row["DESCRIPTION"]).Trim(), out type) && type != 0 && (mask & type) == type)
                    parts[type] = (String)row["NAME"];
            }
            return parts;
        }

        /// <summary>
        /// One entry per card from..to, titled with the file name part of the picture column. For
        /// PICTURE_THUMBNAIL the thumbnail is the companion table's THUMB where the table is
        /// embedded and THUMB is set, else the picture file scaled to at most 256x256, else null.
        /// </summary>
        public IList<DBAttributedData> GetAttributedValue(DBAttrType type, int from, int to)
        {
            List<DBAttributedData> list = new List<DBAttributedData>();
            foreach (Hashtable row in Query(string.Format(
                "SELECT ID, {0} AS PICTURE FROM {1} WHERE ID BETWEEN @p0 AND @p1 ORDER BY ID",
                picture ?? "NULL", TableName), from, to))
            {
                DBAttributedData data = new DBAttributedData();
                String name = row["PICTURE"] as String;
                data.title = name == null ? null : Path.GetFileName(name);
                if (type == DBAttrType.PICTURE_THUMBNAIL)
                {
                    byte[] thumb = null;
                    if (embed)
                        foreach (Hashtable t in Query(string.Format("SELECT THUMB FROM {0}${1} WHERE ID = @p0", TableName, picture), row["ID"]))
                            thumb = t["THUMB"] as byte[];
                    data.thumbnail = thumb != null ? ReadImage(thumb)
                        : name != null ? util.ExtractImage(util.ToAbsolutePath(EditPath, name), new Size(256, 256)) : null;
                }
                list.Add(data);
            }
            return list;
        }

        private static Image ReadImage(byte[] bytes)
        {
            try
            {
                return Image.FromStream(new MemoryStream(bytes));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private FbResult Query(String sql, params object[] values)
        {
            FbResult rows = new FbResult();
            lock (connection)
                using (FbCommand command = new FbCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    using (FbDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            Hashtable row = new Hashtable();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            rows.Add(row);
                        }
                }
            return rows;
        }

        /// <summary>Rows read whole, so that the lock is not held while a plug-in enumerates them.</summary>
        private class FbResult : List<Hashtable>, IFbResult
        {
            public void Close()
            {
                Clear();
            }
        }
    }
}
