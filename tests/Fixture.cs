using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EvreMex.Host;
using EvreMex.Plugin.Thumbnail;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreMex.Plugin.Thumbnail.Tests
{
    /// <summary>
    /// A database of the test's own in a new folder: CARDS keeps its pictures in files beside it,
    /// EMBED in its companion table EMBED$PICTURE, and PLAIN names no picture attribute.
    /// </summary>
    public abstract class Fixture : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the Guid gives every test a folder and
        /// database of its own; Dispose deletes the folder again.
        /// </summary>
        protected readonly String folder = Path.Combine(Path.GetTempPath(), "thumbtest-" + Guid.NewGuid().ToString("N"));
        protected readonly String database;
        /// <summary>
        /// The PNG bytes are kept so that tests can compare saved files with them byte for byte.
        /// </summary>
        protected readonly byte[] red, blue;
        /// <summary>
        /// Every host started through Start, disposed before the folder is deleted.
        /// </summary>
        private readonly List<Form> hosts = new List<Form>();

        protected Fixture()
        {
            Directory.CreateDirectory(folder);
            database = Path.Combine(folder, "cards.fdb");
            red = Picture(Color.Red);
            blue = Picture(Color.Blue);
            // The names a.png and b.png are relative in CARDS, so they are found beside the
            // database file.
            File.WriteAllBytes(Path.Combine(folder, "a.png"), red);
            File.WriteAllBytes(Path.Combine(folder, "b.png"), blue);
            FbConnection.CreateDatabase(FirebirdTable.ConnectionString(database));
            Sql("CREATE TABLE CARDS (ID INTEGER NOT NULL PRIMARY KEY, PICTURE VARCHAR(255), SHOT CHAR(19), LAT VARCHAR(16), LON BLOB SUB_TYPE TEXT)",
                "COMMENT ON COLUMN CARDS.PICTURE IS 'PICTURE_FILENAME'",
                "COMMENT ON COLUMN CARDS.SHOT IS 'PICTURE_DATETIME'",
                "COMMENT ON COLUMN CARDS.LAT IS 'PICTURE_LATITUDE'",
                "COMMENT ON COLUMN CARDS.LON IS 'PICTURE_LONGITUDE'",
                "CREATE TABLE EMBED (ID INTEGER NOT NULL PRIMARY KEY, PICTURE VARCHAR(255))",
                "COMMENT ON COLUMN EMBED.PICTURE IS 'PICTURE_FILENAME'",
                "CREATE TABLE EMBED$PICTURE (ID INTEGER NOT NULL PRIMARY KEY, BINARY BLOB SUB_TYPE 0, THUMB BLOB SUB_TYPE 0)",
                "CREATE TABLE PLAIN (ID INTEGER NOT NULL PRIMARY KEY, BODY VARCHAR(100))");
            String cards = "INSERT INTO CARDS VALUES (@p0, @p1, @p2, @p3, @p4)";
            // Cards 1 and 2 are dated 2024 and cards 3 to 5 are dated 2025. Card 3 names a file
            // that is never written, so its thumbnail fails to load. The LON values hold %, _, a
            // quote and a backslash, characters that SQL LIKE patterns or string literals treat
            // specially.
            Exec(cards, 1, "a.png", "2024-01-01 10:00:00", "35.1", "east 100%");
            Exec(cards, 2, "b.png", "2024-02-01 10:00:00", "35.2", "west_side");
            Exec(cards, 3, "missing.png", "2025-03-01 10:00:00", "35.1", "O'Neil \\ path");
            Exec(cards, 4, "a.png", "2025-04-01 10:00:00", "36", "east 1000");
            Exec(cards, 5, "b.png", "2025-05-01 10:00:00", "36", "westXside");
            Exec("INSERT INTO EMBED VALUES (@p0, @p1)", 1, "scan1.png");
            Exec("INSERT INTO EMBED VALUES (@p0, @p1)", 2, "scan2.png");
            // Card 1 has a red BINARY and a green THUMB, which tells the stored picture and its
            // thumbnail apart. Card 2 has no THUMB at all.
            Exec("INSERT INTO EMBED$PICTURE VALUES (@p0, @p1, @p2)", 1, red, Picture(Color.Green));
            Exec("INSERT INTO EMBED$PICTURE VALUES (@p0, @p1, @p2)", 2, blue, null);
        }

        public void Dispose()
        {
            // The hosts are disposed before the folder and its database are deleted.
            foreach (Form host in hosts)
                host.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns a 40x30 PNG filled with one colour.
        /// </summary>
        protected static byte[] Picture(Color color)
        {
            using (Bitmap bitmap = new Bitmap(40, 30))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        protected void Sql(params String[] statements)
        {
            foreach (String statement in statements)
                Exec(statement);
        }

        protected void Exec(String sql, params object[] values)
        {
            using (FbConnection connection = new FbConnection(FirebirdTable.ConnectionString(database)))
            using (FbCommand command = new FbCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The host stand-in started on table, shown, with the plug-in's form active.</summary>
        protected HostForm Start(String table)
        {
            // The HostForm constructor loads the plug-ins and opens the table. It also creates a
            // form for each card-form plug-in, and the last one shown becomes the active tab.
            HostForm host = new HostForm(database, table);
            hosts.Add(host);
            host.Show();
            // Lets the queued messages from Show run before the test touches the form.
            Application.DoEvents();
            return host;
        }

        protected ThumbForm Open(String table)
        {
            // The cast holds only if the active tab's form is a ThumbForm.
            return (ThumbForm)Start(table).ActiveVVForm;
        }

        /// <summary>Show all, then waits until every thumbnail has loaded or failed.</summary>
        protected ThumbForm ShowAll(String table)
        {
            ThumbForm form = Open(table);
            Get<ToolStripButton>(form, "tsShowAll").PerformClick();
            Loaded(form);
            return form;
        }

        protected static void Loaded(ThumbForm form)
        {
            // Waits while imagecache is still null, and then until each entry has an image or is
            // marked as failed. An empty cache passes at once.
            Until(() => Cache(form) != null && Cache(form).All(d => d.image != null || d.loadfailed));
        }

        protected static ThumbnailData[] Cache(ThumbForm form)
        {
            return Get<ThumbnailData[]>(form, "imagecache");
        }

        protected static int[] Ids(ThumbForm form)
        {
            // index holds the card ID; for CARDS after Show all this gives 1 to 5.
            return Cache(form).Select(d => d.index).ToArray();
        }

        protected static List<int> Selected(ThumbForm form)
        {
            // selectedindex holds grid positions (0 is the first cell), not card IDs.
            return Get<List<int>>(form, "selectedindex");
        }

        protected static T Get<T>(object target, String field)
        {
            // Finds only non-public instance fields declared on the object's runtime type. A name
            // that is not found gives a null FieldInfo and so a NullReferenceException.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        protected static object Call(object target, String method, params object[] args)
        {
            // Walks up the base types one level at a time, using DeclaredOnly, until one declares
            // a method with that name whose parameters accept the argument types. This is how
            // Control's protected OnMouseClick is reached from a ThumbForm. Arguments must not be
            // null, because their types are read. If no type declares the method, the loop reaches
            // a null type and throws.
            for (Type type = target.GetType(); ; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly,
                    null, args.Select(a => a.GetType()).ToArray(), null);
                if (info != null)
                    return info.Invoke(target, args);
            }
        }

        /// <summary>Pumps the message loop until done holds, at most 20 seconds.</summary>
        protected static void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                // Fails the test once 20 seconds have passed since the call, counted on any pass
                // through the loop.
                Assert.True(DateTime.Now < end, "timed out");
                // Pumping messages lets the form's posted work and timers run while the test
                // waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Holds Shift and Control down as Mono's X11 driver sees them: its key state table, from
        /// which Control.ModifierKeys is read.
        /// </summary>
        protected static void Hold(Keys keys)
        {
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            byte[] state = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
            // The table is indexed by virtual key code, 0x10 for Shift and 0x11 for Control, and a
            // set high bit 0x80 means the key is down.
            state[0x10] = (byte)((keys & Keys.Shift) != 0 ? 0x80 : 0);
            state[0x11] = (byte)((keys & Keys.Control) != 0 ? 0x80 : 0);
        }

        /// <summary>A left click in the middle of the cell of position index, with keys held.</summary>
        protected static void Click(ThumbForm form, int index, Keys keys = Keys.None)
        {
            // The cell pitch is the slider value plus 6. Cells start at 5,5, columns fill the
            // client width minus the scrollbar and 2, and each row is 16 higher than the pitch.
            // For example, with the slider at 128 the pitch is 134; index 2 in three columns then
            // lands at 5+2*134+67 = 340 and 5+67 = 72.
            int tw = Get<ToolStripTrackBar>(form, "tsTrackSize").Value + 6;
            int columns = Math.Max(1, (form.ClientSize.Width - Get<VScrollBar>(form, "vsb").Width - 2) / tw);
            Point point = new Point(5 + index % columns * tw + tw / 2, 5 + index / columns * (tw + 16) + tw / 2);
            Hold(keys);
            Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
            // The keys are released again so that later clicks and key checks see none held.
            Hold(Keys.None);
        }

        /// <summary>
        /// Answers the next modal dialogs in turn as a person would, each step given the dialog's
        /// form once it has been shown for a while (Mono's file dialog hangs when answered while it
        /// still lists its folder); steps run outside the timer so that they may open dialogs too.
        /// </summary>
        protected static void Answer(params Action<Form>[] steps)
        {
            // Call this before the action that opens the dialog: that action blocks in the modal
            // loop, and this timer keeps ticking inside it.
            Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
            HashSet<Form> answered = new HashSet<Form>();
            Form shown = null;
            int ticks = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
                // The first tick that sees a dialog resets ticks to 0, so a step runs on the fifth
                // tick in a row, about 800 ms later.
                ticks = dialog == shown ? ticks + 1 : 0;
                shown = dialog;
                if (dialog == null || ticks < 4)
                    return;
                // A dialog is answered once only, even if it is still open on later ticks.
                answered.Add(dialog);
                Action<Form> step = queue.Dequeue();
                // The timer stops once the last step has been taken. A dialog that appears after
                // that is left unanswered.
                if (queue.Count == 0)
                    timer.Stop();
                // BeginInvoke posts the step, so the Tick handler returns before the step runs and
                // may open a modal dialog of its own.
                dialog.BeginInvoke(step, dialog);
            };
            timer.Start();
        }

        /// <summary>
        /// Throws if the dialog's AcceptButton is not a Button.
        /// </summary>
        protected static void Accept(Form dialog)
        {
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>Types path as the file name of a file dialog and accepts it.</summary>
        protected static Action<Form> FileName(String path)
        {
            return dialog =>
            {
                // The first drop-down ComboBox among the dialog's own controls is taken as the
                // file name box.
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Accept(dialog);
            };
        }
    }
}
