/*
 * Keeps a local list of alert notices in step with a server feed, decides which unread ones should
 * sound, saves the state to disk and shows alerts through a Windows tray icon. Transport.Fetch
 * downloads a Feed using the stored cursor. ClientModel.Apply validates that feed and merges its
 * items into ClientState, and StateFile.Save and Load write and restore the state with a backup
 * copy. Due lists unread notices whose sound has not played in the last 60 seconds, Played records
 * each play, and Read marks notices done. Tray adds its icon on construction and shows balloon
 * text through Notify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace BlackoutRadar
{
    /// <summary>
    /// Read is assigned by ClientModel whenever a notice is first added, whatever value came with
    /// the item.
    /// </summary>
    public class Notice
    {
        public long notification_id { get; set; }
        public string source { get; set; }
        public int level { get; set; }
        public string created_at { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public bool simulation { get; set; }
        public bool Read { get; set; }
    }

    /// <summary>
    /// cursor is the highest id this page covers and head the highest the server holds; has_more
    /// must be true exactly when cursor is below head.
    /// </summary>
    public class Feed
    {
        public int version { get; set; }
        public long head { get; set; }
        public long cursor { get; set; }
        public bool bootstrap { get; set; }
        public bool reset { get; set; }
        public bool has_more { get; set; }
        public List<Notice> items { get; set; }
    }

    /// <summary>
    /// Cursor is the last accepted feed cursor; Initialized stays false until a bootstrap feed has
    /// been applied.
    /// </summary>
    public class ClientState
    {
        public bool Initialized { get; set; }
        public long Cursor { get; set; }
        public bool Enabled { get; set; }
        public bool StartMinimized { get; set; }
        public List<Notice> Notices { get; set; }

        public ClientState()
        {
            Enabled = true;
            StartMinimized = true;
            Notices = new List<Notice>();
        }
    }

    public class ClientModel
    {
        public ClientState State;
        /// <summary>
        /// Maps a notice id to the clock value given to Played; it is kept only in memory.
        /// </summary>
        readonly Dictionary<long, double> lastPlayed = new Dictionary<long, double>();

        public ClientModel(ClientState state)
        {
            State = state;
        }

        /// <summary>
        /// Returns true when the cursor moved, a reset arrived or a notice was added. All
        /// validation runs before the first write, so a rejected feed throws with State unchanged.
        /// </summary>
        public bool Apply(Feed feed)
        {
            // The first feed must be a bootstrap; later, a feed without reset may neither
            // bootstrap nor move the cursor back. Example: stored Cursor 40 and feed cursor 35
            // without reset is rejected.
            if (feed == null || feed.version != 1 || feed.items == null || feed.items.Count > 100
                || feed.head < 0 || feed.cursor < 0 || feed.cursor > feed.head
                || (!State.Initialized && !feed.bootstrap)
                || feed.has_more != (feed.cursor < feed.head)
                || (State.Initialized && !feed.reset && (feed.bootstrap || feed.cursor < State.Cursor)))
            {
                throw new InvalidDataException("Resposta incompatível do servidor.");
            }

            // Ids must strictly increase, so previous starts at zero and ids below 1 are refused.
            long previous = 0;
            foreach (var notice in feed.items)
            {
                DateTimeOffset createdAt;
                // In incremental feeds, items at or below the stored cursor are refused; createdAt
                // is parsed only to check its format.
                if (notice.notification_id <= previous || notice.notification_id > feed.cursor
                    || (State.Initialized && !feed.bootstrap && notice.notification_id <= State.Cursor)
                    || (notice.source != "outage" && notice.source != "os")
                    || (notice.level != 1 && notice.level != 2)
                    || string.IsNullOrWhiteSpace(notice.title) || notice.title.Length > 512 || notice.body == null || notice.body.Length > 2048
                    || !DateTimeOffset.TryParse(notice.created_at, CultureInfo.InvariantCulture, DateTimeStyles.None, out createdAt))
                {
                    throw new InvalidDataException("Alerta incompatível do servidor.");
                }
                previous = notice.notification_id;
            }
            // An incremental page must end exactly at its last item, or at the old cursor when
            // empty. Example: stored 40 with items 41 and 45 requires cursor 45.
            if (!feed.bootstrap && feed.cursor != (feed.items.Count == 0 ? State.Cursor : previous))
            {
                throw new InvalidDataException("Cursor incompleto.");
            }

            bool changed = !State.Initialized || feed.cursor != State.Cursor || feed.reset;
            // A reset marks every stored notice read and forgets play times, so nothing already
            // held sounds again.
            if (feed.reset)
            {
                foreach (Notice notice in State.Notices)
                {
                    notice.Read = true;
                }
                lastPlayed.Clear();
            }
            foreach (Notice notice in feed.items)
            {
                // Ids already held are skipped, so a repeated item is neither duplicated nor has
                // its Read flag changed.
                if (!State.Notices.Any(n => n.notification_id == notice.notification_id))
                {
                    // Items from a bootstrap or the first run arrive already read, so only notices
                    // from incremental feeds become due.
                    notice.Read = !State.Initialized || feed.bootstrap;
                    State.Notices.Add(notice);
                    changed = true;
                }
            }
            State.Initialized = true;
            State.Cursor = feed.cursor;

            // Read notices are trimmed to the 1000 with the highest ids; unread ones are not
            // removed here.
            var keep = new HashSet<long>(
                State.Notices.Where(n => n.Read).OrderByDescending(n => n.notification_id)
                    .Take(1000).Select(n => n.notification_id));
            State.Notices.RemoveAll(n => n.Read && !keep.Contains(n.notification_id));
            return changed;
        }

        /// <summary>
        /// seconds is the caller's clock. A notice played at 100 is due again at 160 or later until
        /// it is marked read. When disabled, the result is empty and play times are untouched.
        /// </summary>
        public List<Notice> Due(double seconds)
        {
            if (!State.Enabled)
            {
                return new List<Notice>();
            }
            return State.Notices.Where(n => !n.Read
                && (!lastPlayed.ContainsKey(n.notification_id) || seconds - lastPlayed[n.notification_id] >= 60))
                .OrderBy(n => n.notification_id).ToList();
        }

        public void Played(long id, double seconds)
        {
            lastPlayed[id] = seconds;
        }

        /// <summary>
        /// Ids not in the list are ignored, and duplicates have no extra effect.
        /// </summary>
        public void Read(IEnumerable<long> ids)
        {
            var values = new HashSet<long>(ids);
            foreach (Notice notice in State.Notices)
            {
                if (values.Contains(notice.notification_id))
                {
                    notice.Read = true;
                }
            }
        }

        /// <summary>
        /// Outage notices use the same sound at either level; os notices choose by level 2 or 1.
        /// </summary>
        public static string Sound(Notice notice)
        {
            if (notice.source == "outage")
            {
                return "apito_04_subida.wav";
            }
            return notice.level == 2 ? "apito_09_harmonico.wav" : "apito_03_grave.wav";
        }
    }

    public static class StateFile
    {
        /// <summary>
        /// A new serializer is built on each access; the length limit covers both the state file
        /// and the feed text.
        /// </summary>
        public static JavaScriptSerializer Json
        {
            get { return new JavaScriptSerializer { MaxJsonLength = 4000000 }; }
        }

        /// <summary>
        /// Tries the main file, then the .bak copy that Save keeps, and returns the first one that
        /// parses and passes the checks. Files that fail are skipped silently, and a default state
        /// results when neither works.
        /// </summary>
        public static ClientState Load(string path)
        {
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }
                    var state = Json.Deserialize<ClientState>(File.ReadAllText(candidate, Encoding.UTF8));
                    if (state != null && state.Notices != null && state.Cursor >= 0 && state.Notices.All(n =>
                        n != null && n.notification_id > 0 && n.title != null && n.body != null
                        && (n.source == "outage" || n.source == "os") && (n.level == 1 || n.level == 2)))
                    {
                        return state;
                    }
                }
                catch (Exception) { }
            }
            return new ClientState();
        }

        /// <summary>
        /// The full text goes to a .tmp file first, and only then takes the main file's place.
        /// File.Replace keeps the previous file as .bak, which Load falls back on.
        /// </summary>
        public static void Save(string path, ClientState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, Json.Serialize(state), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temporary, path, path + ".bak");
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }

    public static class Transport
    {
        /// <summary>
        /// The environment variable, when set, overrides the default server address.
        /// </summary>
        public static string Site { get { return Environment.GetEnvironmentVariable("BLACKOUT_RADAR_SITE") ?? "https://alerts-server.example"; } }

        /// <summary>
        /// Before initialization no after parameter is sent, so the server answers with its first
        /// page; afterwards the stored cursor is passed. Redirects are not followed, so any status
        /// other than OK, an unfollowed redirect included, raises IOException.
        /// </summary>
        public static Feed Fetch(bool initialized, long cursor)
        {
            string url = Site + "/api/notifications/feed"
                + (initialized ? "?after=" + cursor.ToString(CultureInfo.InvariantCulture) : "");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = "BlackoutRadar-Windows/1.0";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IOException("Servidor indisponível.");
                }
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] chunk = new byte[8192];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // The check runs before each write, so a body over 2,000,000 bytes throws
                        // as soon as it passes the limit.
                        if (memory.Length + read > 2 * 1000 * 1000)
                        {
                            throw new InvalidDataException("Resposta muito grande.");
                        }
                        memory.Write(chunk, 0, read);
                    }
                    // The result may be null or lack fields; Apply rejects such feeds.
                    return StateFile.Json.Deserialize<Feed>(Encoding.UTF8.GetString(memory.ToArray()));
                }
            }
        }
    }

    /// <summary>
    /// Owns one notification-area icon bound to the given window; icon events reach that window as
    /// messages with the Callback id.
    /// </summary>
    public sealed class Tray : IDisposable
    {
        public const int Callback = 0x8001;

        /// <summary>
        /// The layout must match the shell's structure field by field, since cbSize tells the shell
        /// which size is passed; the fixed string sizes cap the tip, balloon text and title.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Data
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeout;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern bool Shell_NotifyIcon(uint message, ref Data data);

        public bool Added { get; private set; }
        Data data;
        readonly System.Drawing.Icon icon;

        public Tray(IntPtr window)
        {
            // The icon is cloned before the stream and loaded icon are disposed, so the handle
            // given to the shell stays valid.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("radar.ico"))
            using (var loaded = new System.Drawing.Icon(stream)) icon = (System.Drawing.Icon)loaded.Clone();
            data = new Data { cbSize = Marshal.SizeOf(typeof(Data)), hWnd = window, uID = 1, uFlags = 7,
                uCallbackMessage = Callback, hIcon = icon.Handle, szTip = "Blackout Radar" };
            Add();
        }

        /// <summary>
        /// Can be called again to re-add the icon; Added records whether the shell accepted it.
        /// </summary>
        public void Add()
        {
            Added = Shell_NotifyIcon(0, ref data);
        }

        /// <summary>
        /// Text is cut one character short of each field's size, leaving room for the terminating
        /// null. The flags are switched for this call only and then restored to the constructor's
        /// value, so a later Add sends the icon, tip and callback again.
        /// </summary>
        public bool Notify(string title, string body)
        {
            data.uFlags = 0x10;
            data.szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title;
            data.szInfo = body.Length > 255 ? body.Substring(0, 255) : body;
            data.dwInfoFlags = 0x11;
            data.uTimeout = 10000;
            bool result = Shell_NotifyIcon(1, ref data);
            data.uFlags = 7;
            return result;
        }

        /// <summary>
        /// Removes the icon from the notification area before freeing the icon handle it refers to.
        /// </summary>
        public void Dispose()
        {
            Shell_NotifyIcon(2, ref data);
            icon.Dispose();
        }
    }
}
