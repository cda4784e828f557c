using Microsoft.Data.Sqlite;
using RssCafe.Core;

namespace RssCafe;

/// <summary>SQLite-backed feed store. Opens a connection per call, guarded by a lock,
/// WAL mode, schema version kept in PRAGMA user_version.</summary>
internal sealed class SqliteFeedStore : IFeedStore
{
    private const int SchemaVersion = 5;
    private readonly string _connectionString;
    /// <summary>
    /// Column list shared by GetItemRows, GetItemRowsAfter and SearchItemRows, in the exact order
    /// ReadRow reads by index. The aliases i and n require the items i JOIN nodes n form. The
    /// author is coalesced to an empty string so ReadRow can call GetString without a null check.
    /// </summary>
    private const string RowColumns =
        "i.id, i.feed_id, n.title, i.title, i.sort_date, i.is_read, COALESCE(i.author, ''), i.is_starred";
    /// <summary>
    /// Serializes every database call on this instance. Each connection is opened and disposed
    /// inside the lock, so no two calls of this class run SQL at once within the process.
    /// </summary>
    private readonly object _gate = new();

    public SqliteFeedStore(string databasePath)
    {
        // A bare file name has no directory part, which gives an empty dir and skips the create.
        // SQLite creates a missing database file but not the folders above it.
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // ReadWriteCreate makes the first Open create the database file when it does not exist
        // yet.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();

        lock (_gate)
        {
            using var conn = Open();
            // Runs before any other method can reach the database, so every later query can rely
            // on all current columns existing.
            EnsureSchema(conn);
        }
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // foreign_keys is off by default in SQLite and applies per connection, so the ON DELETE
        // CASCADE rules that let DeleteNode remove child nodes and their items only work because
        // of this line. busy_timeout waits up to 10000 ms for a lock held by another connection
        // instead of failing at once. journal_mode = WAL is stored in the database file itself.
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 10000; PRAGMA journal_mode = WAL;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private static void EnsureSchema(SqliteConnection conn)
    {
        long version;
        using (var vcmd = conn.CreateCommand())
        {
            vcmd.CommandText = "PRAGMA user_version;";
            // A new, empty database reports user_version 0, which leads past the migration branch
            // to the full CREATE script.
            version = Convert.ToInt64(vcmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }

        // A file already at this version, or at any higher one, is left untouched.
        if (version >= SchemaVersion)
            return;

        // Any version from 1 upward already has both tables, so it only receives the columns added
        // after it. For example, version 3 gets the disabled column plus the five version-5
        // columns, then user_version is set to 5.
        if (version >= 1)
        {
            // Migration from any earlier schema adds columns in sequence (no data loss).
            var adds = new List<string>();
            if (version < 2)
            {
                adds.Add("ALTER TABLE nodes ADD COLUMN auth_user TEXT NULL");
                adds.Add("ALTER TABLE nodes ADD COLUMN auth_password TEXT NULL");
            }
            if (version < 3)
                adds.Add("ALTER TABLE nodes ADD COLUMN icon_custom INTEGER NOT NULL DEFAULT 0");
            if (version < 4)
                adds.Add("ALTER TABLE nodes ADD COLUMN disabled INTEGER NOT NULL DEFAULT 0");
            if (version < 5)
            {
                adds.Add("ALTER TABLE nodes ADD COLUMN refresh_minutes INTEGER NOT NULL DEFAULT 0");
                adds.Add("ALTER TABLE nodes ADD COLUMN no_popup INTEGER NOT NULL DEFAULT 0");
                adds.Add("ALTER TABLE nodes ADD COLUMN ignore_words TEXT NULL");
                adds.Add("ALTER TABLE nodes ADD COLUMN star_words TEXT NULL");
                adds.Add("ALTER TABLE items ADD COLUMN is_starred INTEGER NOT NULL DEFAULT 0");
            }

            using var mig = conn.CreateCommand();
            // All ALTER statements and the user_version update go in one command text, joined by
            // semicolons, and run in order by a single ExecuteNonQuery.
            mig.CommandText = string.Join("; ", adds) + "; PRAGMA user_version = " + SchemaVersion + ";";
            mig.ExecuteNonQuery();
            return;
        }

        // Fresh database: creates the full current schema directly, including every column the
        // migrations add. The IF NOT EXISTS guards make the script harmless if the tables exist
        // while user_version is still 0.
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS nodes (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                parent_id     INTEGER NULL REFERENCES nodes(id) ON DELETE CASCADE,
                kind          INTEGER NOT NULL,
                title         TEXT NOT NULL,
                xml_url       TEXT NULL,
                html_url      TEXT NULL,
                description   TEXT NULL,
                icon          BLOB NULL,
                sort_order    INTEGER NOT NULL DEFAULT 0,
                etag          TEXT NULL,
                last_modified TEXT NULL,
                last_fetched  TEXT NULL,
                last_error    TEXT NULL,
                auth_user     TEXT NULL,
                auth_password TEXT NULL,
                icon_custom   INTEGER NOT NULL DEFAULT 0,
                disabled      INTEGER NOT NULL DEFAULT 0,
                refresh_minutes INTEGER NOT NULL DEFAULT 0,
                no_popup      INTEGER NOT NULL DEFAULT 0,
                ignore_words  TEXT NULL,
                star_words    TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS items (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                feed_id    INTEGER NOT NULL REFERENCES nodes(id) ON DELETE CASCADE,
                guid       TEXT NOT NULL,
                title      TEXT NOT NULL,
                link       TEXT NULL,
                author     TEXT NULL,
                published  TEXT NULL,
                received   TEXT NOT NULL,
                sort_date  TEXT NOT NULL,
                content    TEXT NULL,
                image_url  TEXT NULL,
                is_read    INTEGER NOT NULL DEFAULT 0,
                is_starred INTEGER NOT NULL DEFAULT 0,
                UNIQUE (feed_id, guid)
            );

            CREATE INDEX IF NOT EXISTS ix_items_feed_sort ON items(feed_id, sort_date DESC);
            CREATE INDEX IF NOT EXISTS ix_items_unread ON items(is_read, feed_id);
            CREATE INDEX IF NOT EXISTS ix_nodes_parent ON nodes(parent_id);

            PRAGMA user_version = 5;
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// ToUniversalTime treats a DateTime of Kind Unspecified as local. The fixed-width, zero-padded
    /// UTC text sorts the same way as time, which is what ORDER BY sort_date and the text
    /// comparisons sort_date &lt; $before rely on.
    /// </summary>
    private static string ToDb(DateTime value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal together with AdjustToUniversal returns a DateTime of Kind Utc, matching
    /// what ToDb wrote.
    /// </summary>
    private static DateTime FromDb(string value) =>
        DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// Maps a C# null to DBNull so the parameter binds as SQL NULL.
    /// </summary>
    private static void Bind(SqliteCommand cmd, string name, object? value) =>
        cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);

    private static string? GetStringOrNull(SqliteDataReader r, int index) =>
        r.IsDBNull(index) ? null : r.GetString(index);

    /// <summary>
    /// Inlines integer ids into an IN (...) list. The values are ints formatted with the invariant
    /// culture, so the text holds only digits, minus signs and commas. Callers skip it for empty
    /// input, since that would produce IN ().
    /// </summary>
    private static string InList(IEnumerable<int> ids) =>
        string.Join(",", ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// The indexes 0 to 20 follow the SELECT column order in GetNodes, so a column added there must
    /// be added at the same position here. The password column passes through Secret.Unprotect,
    /// pairing with Secret.Protect in SetFeedCredentials.
    /// </summary>
    private static Node ReadNode(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        ParentId = r.IsDBNull(1) ? null : r.GetInt32(1),
        Kind = (NodeKind)r.GetInt32(2),
        Title = r.GetString(3),
        XmlUrl = GetStringOrNull(r, 4),
        HtmlUrl = GetStringOrNull(r, 5),
        Description = GetStringOrNull(r, 6),
        IconPng = r.IsDBNull(7) ? null : r.GetFieldValue<byte[]>(7),
        SortOrder = r.GetInt32(8),
        ETag = GetStringOrNull(r, 9),
        LastModified = GetStringOrNull(r, 10),
        LastFetchedUtc = r.IsDBNull(11) ? null : FromDb(r.GetString(11)),
        LastError = GetStringOrNull(r, 12),
        AuthUser = GetStringOrNull(r, 13),
        AuthPassword = Secret.Unprotect(GetStringOrNull(r, 14)),
        IconCustom = !r.IsDBNull(15) && r.GetInt32(15) != 0,
        Disabled = !r.IsDBNull(16) && r.GetInt32(16) != 0,
        RefreshMinutes = r.IsDBNull(17) ? 0 : r.GetInt32(17),
        NoPopup = !r.IsDBNull(18) && r.GetInt32(18) != 0,
        IgnoreWords = GetStringOrNull(r, 19),
        StarWords = GetStringOrNull(r, 20),
    };

    /// <summary>
    /// Reads the eight columns of RowColumns by position: index 2 is the feed's title from nodes,
    /// and index 3 is the article's own title.
    /// </summary>
    private static ItemRow ReadRow(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        FeedId = r.GetInt32(1),
        FeedTitle = r.GetString(2),
        Title = r.GetString(3),
        SortDateUtc = FromDb(r.GetString(4)),
        IsRead = r.GetInt32(5) != 0,
        Author = r.GetString(6),
        IsStarred = r.GetInt32(7) != 0,
    };

    public IReadOnlyList<Node> GetNodes()
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Sorting by sort_order first and then id gives a stable order even when siblings
            // share a sort_order value.
            cmd.CommandText = "SELECT id, parent_id, kind, title, xml_url, html_url, description, icon, sort_order, etag, last_modified, last_fetched, last_error, auth_user, auth_password, icon_custom, disabled, refresh_minutes, no_popup, ignore_words, star_words FROM nodes ORDER BY sort_order, id";
            var list = new List<Node>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(ReadNode(reader));
            return list;
        }
    }

    /// <summary>
    /// Shared by AddFolder, AddFeed and AddSmartFolder. It computes the next sort_order and then
    /// inserts with the same connection while holding the lock, so no other call of this class can
    /// claim the same position in between.
    /// </summary>
    private Node Insert(int? parentId, NodeKind kind, string title, string? xmlUrl,
        string? htmlUrl, string? description, byte[]? icon)
    {
        lock (_gate)
        {
            using var conn = Open();
            // MAX(sort_order) + 1 so the new node lands at the end of its group.
            int sortOrder;
            using (var next = conn.CreateCommand())
            {
                // IS matches NULL as well, so a null parentId selects the top-level group.
                // Example: an empty group yields COALESCE(NULL, 0) + 1 = 1, and siblings with
                // orders 0, 1 and 4 yield 5.
                next.CommandText = "SELECT COALESCE(MAX(sort_order), 0) + 1 FROM nodes WHERE parent_id IS $parent";
                Bind(next, "$parent", parentId);
                sortOrder = Convert.ToInt32(next.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            }
            using var cmd = conn.CreateCommand();
            // The second statement returns the AUTOINCREMENT id of the new row through
            // ExecuteScalar.
            cmd.CommandText =
                "INSERT INTO nodes (parent_id, kind, title, xml_url, html_url, description, icon, sort_order) " +
                "VALUES ($parent, $kind, $title, $xml, $html, $desc, $icon, $sort); SELECT last_insert_rowid();";
            Bind(cmd, "$parent", parentId);
            Bind(cmd, "$kind", (int)kind);
            Bind(cmd, "$title", title);
            Bind(cmd, "$xml", xmlUrl);
            Bind(cmd, "$html", htmlUrl);
            Bind(cmd, "$desc", description);
            Bind(cmd, "$icon", icon);
            Bind(cmd, "$sort", sortOrder);
            var id = Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            // The returned Node is built from the arguments rather than re-read. Columns left to
            // their defaults, such as the fetch state and the flags, keep the Node type's own
            // defaults.
            return new Node
            {
                Id = id,
                ParentId = parentId,
                Kind = kind,
                Title = title,
                XmlUrl = xmlUrl,
                HtmlUrl = htmlUrl,
                Description = description,
                IconPng = icon,
                SortOrder = sortOrder,
            };
        }
    }

    public Node AddFolder(int? parentId, string title) =>
        Insert(parentId, NodeKind.Folder, title, null, null, null, null);

    public Node AddFeed(int? parentId, string title, string xmlUrl, string? htmlUrl, string? description, byte[]? iconPng) =>
        Insert(parentId, NodeKind.Feed, title, xmlUrl, htmlUrl, description, iconPng);

    /// <summary>
    /// Runs one statement with named parameters under the lock. The single-statement setters below
    /// all go through it, so none of them take the lock themselves.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
                Bind(cmd, name, value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Relies on the cascades enabled in Open: deleting a folder also removes the nodes beneath it
    /// and the items of those feeds.
    /// </summary>
    public void DeleteNode(int id) => Execute("DELETE FROM nodes WHERE id = $id", ("$id", id));

    public void RenameNode(int id, string title) =>
        Execute("UPDATE nodes SET title = $title WHERE id = $id", ("$id", id), ("$title", title));

    public void SetNodeDisabled(int id, bool disabled) =>
        Execute("UPDATE nodes SET disabled = $d WHERE id = $id", ("$id", id), ("$d", disabled ? 1 : 0));

    /// <summary>
    /// Moves a node under newParentId (null means top level) at position index among its new
    /// siblings. Both the reparent and the renumbering happen in one transaction. Only the target
    /// group is renumbered.
    /// </summary>
    public void MoveNode(int id, int? newParentId, int index)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // The target sibling group, without the node; insert at `index`, rewrite sort_order.
            var siblings = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Two query forms are needed because parent_id = NULL never matches. Excluding the
                // node itself lets a move within the same parent work as a reorder.
                cmd.CommandText = newParentId is null
                    ? "SELECT id FROM nodes WHERE parent_id IS NULL AND id <> $id ORDER BY sort_order, id"
                    : "SELECT id FROM nodes WHERE parent_id = $p AND id <> $id ORDER BY sort_order, id";
                cmd.Parameters.AddWithValue("$id", id);
                if (newParentId is not null) cmd.Parameters.AddWithValue("$p", newParentId.Value);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) siblings.Add(reader.GetInt32(0));
            }
            // Example: siblings [7, 9, 12], moving node 4 to index 1, gives [7, 4, 9, 12]. An
            // index of 10 clamps to 3 and a negative index clamps to 0, so out-of-range positions
            // mean the end or the start.
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), id);
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE nodes SET parent_id = $p WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$p", newParentId is null ? DBNull.Value : newParentId.Value);
                cmd.ExecuteNonQuery();
            }
            // Rewrites the whole group as 0, 1, 2, ... in list order, so the order ends up dense
            // and without ties.
            for (int i = 0; i < siblings.Count; i++)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE nodes SET sort_order = $o WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", siblings[i]);
                cmd.Parameters.AddWithValue("$o", i);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Replaces the icon and sets icon_custom in one statement. A null iconPng clears the stored
    /// icon.
    /// </summary>
    public void SetNodeIconCustom(int id, byte[]? iconPng, bool custom) =>
        Execute("UPDATE nodes SET icon = $icon, icon_custom = $custom WHERE id = $id",
            ("$id", id), ("$icon", iconPng), ("$custom", custom ? 1 : 0));

    public int PurgeReadItems(DateTime beforeUtc)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Starred articles are exempt from any purge.
            cmd.CommandText = "DELETE FROM items WHERE is_read = 1 AND is_starred = 0 AND sort_date < $before";
            // The comparison is between ToDb strings, which order the same way as the times they
            // encode.
            cmd.Parameters.AddWithValue("$before", ToDb(beforeUtc));
            // Returns the number of deleted rows.
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds its parameters to cmd as a side effect and returns the WHERE clause text, so it must be
    /// called on the same command that will run the SQL. It is shared by CountMatching and
    /// DeleteMatching.
    /// </summary>
    private static string PurgeWhere(PurgeCriteria c, SqliteCommand cmd)
    {
        // Always restricted to the chosen feeds, and never a starred article.
        var sql = new System.Text.StringBuilder(
            " WHERE is_starred = 0 AND feed_id IN (" + (c.FeedIds.Count == 0 ? "-1" : InList(c.FeedIds)) + ")");

        // Any other ReadMode adds no read-state filter, so both read and unread articles qualify.
        if (c.ReadMode == PurgeReadMode.Read) sql.Append(" AND is_read = 1");
        else if (c.ReadMode == PurgeReadMode.Unread) sql.Append(" AND is_read = 0");

        if (c.BeforeUtc is { } before)
        {
            sql.Append(" AND sort_date < $before");
            Bind(cmd, "$before", ToDb(before));
        }

        // Each term gets its own parameter $q0, $q1, ..., and every term must appear in the title,
        // content or author. The escaping matches SearchItemRows.
        for (int i = 0; i < c.Terms.Count; i++)
        {
            var name = "$q" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            sql.Append(" AND (title LIKE ").Append(name).Append(" ESCAPE '\\'")
               .Append(" OR content LIKE ").Append(name).Append(" ESCAPE '\\'")
               .Append(" OR author LIKE ").Append(name).Append(" ESCAPE '\\')");
            // The backslash is doubled first, so the escapes added for % and _ are not themselves
            // doubled afterwards.
            var escaped = c.Terms[i].Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
            Bind(cmd, name, "%" + escaped + "%");
        }

        return sql.ToString();
    }

    public int CountMatching(PurgeCriteria criteria)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Uses the same WHERE builder as DeleteMatching, so a count taken with the same
            // criteria covers the same rows the delete would target at that moment.
            cmd.CommandText = "SELECT COUNT(*) FROM items" + PurgeWhere(criteria, cmd);
            return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public int DeleteMatching(PurgeCriteria criteria)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Returns the number of rows actually deleted.
            cmd.CommandText = "DELETE FROM items" + PurgeWhere(criteria, cmd);
            return cmd.ExecuteNonQuery();
        }
    }

    public void Compact()
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // VACUUM rewrites the whole file to reclaim space and cannot run inside a transaction.
            // Holding the lock keeps this class's own transactions from overlapping it.
            cmd.CommandText = "VACUUM;";
            cmd.ExecuteNonQuery();
        }
    }

    public void SetNodeIcon(int id, byte[] iconPng) =>
        Execute("UPDATE nodes SET icon = $icon WHERE id = $id", ("$id", id), ("$icon", iconPng));

    /// <summary>
    /// Records the outcome of a fetch. etag and lastModified are the conditional-request
    /// validators, and a null error clears the previous one.
    /// </summary>
    public void UpdateFeedFetchState(int feedId, DateTime fetchedUtc, string? etag, string? lastModified, string? error) =>
        Execute("UPDATE nodes SET last_fetched = $fetched, etag = $etag, last_modified = $modified, last_error = $error WHERE id = $id",
            ("$id", feedId), ("$fetched", ToDb(fetchedUtc)), ("$etag", etag), ("$modified", lastModified), ("$error", error));

    /// <summary>
    /// Inserts a batch of articles for one feed in a single transaction and returns how many were
    /// new.
    /// </summary>
    public int AddItems(int feedId, IReadOnlyList<FeedItem> items)
    {
        // An empty batch returns 0 without opening a connection.
        if (items.Count == 0) return 0;
        lock (_gate)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            int inserted = 0;
            foreach (var item in items)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // UNIQUE (feed_id, guid) together with OR IGNORE skips articles already stored.
                // ExecuteNonQuery then returns 0 for them, so inserted counts only new rows. Read
                // state is always forced to unread, while the starred flag comes from the item.
                cmd.CommandText =
                    "INSERT OR IGNORE INTO items (feed_id, guid, title, link, author, published, received, sort_date, content, image_url, is_read, is_starred) " +
                    "VALUES ($feed, $guid, $title, $link, $author, $published, $received, $sort, $content, $image, 0, $star)";
                Bind(cmd, "$feed", feedId);
                Bind(cmd, "$guid", item.Guid);
                Bind(cmd, "$title", item.Title);
                Bind(cmd, "$link", item.Link);
                Bind(cmd, "$author", item.Author);
                Bind(cmd, "$published", item.PublishedUtc is { } pub ? ToDb(pub) : null);
                Bind(cmd, "$received", ToDb(item.ReceivedUtc));
                Bind(cmd, "$sort", ToDb(item.SortDateUtc));
                Bind(cmd, "$content", item.ContentHtml);
                Bind(cmd, "$image", item.ImageUrl);
                Bind(cmd, "$star", item.IsStarred ? 1 : 0);
                inserted += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return inserted;
        }
    }

    public IReadOnlyList<ItemRow> GetItemRows(IReadOnlyCollection<int> feedIds, int limit)
    {
        var result = new List<ItemRow>();
        // With no feeds selected, returns an empty list without opening a connection.
        if (feedIds.Count == 0) return result;
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The newest articles across all listed feeds come first. The inner join also drops
            // any item whose feed row is missing.
            cmd.CommandText =
                "SELECT " + RowColumns + " FROM items i JOIN nodes n ON n.id = i.feed_id " +
                "WHERE i.feed_id IN (" + InList(feedIds) + ") ORDER BY i.sort_date DESC LIMIT $limit";
            Bind(cmd, "$limit", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(ReadRow(reader));
        }
        return result;
    }

    public FeedItem? GetItem(long id)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT id, feed_id, guid, title, link, author, published, received, content, image_url, is_read, is_starred " +
                "FROM items WHERE id = $id";
            Bind(cmd, "$id", id);
            using var reader = cmd.ExecuteReader();
            // An unknown id gives null rather than an exception.
            if (!reader.Read()) return null;
            return new FeedItem
            {
                Id = reader.GetInt64(0),
                FeedId = reader.GetInt32(1),
                Guid = reader.GetString(2),
                Title = reader.GetString(3),
                Link = GetStringOrNull(reader, 4),
                Author = GetStringOrNull(reader, 5),
                PublishedUtc = reader.IsDBNull(6) ? null : FromDb(reader.GetString(6)),
                ReceivedUtc = FromDb(reader.GetString(7)),
                ContentHtml = GetStringOrNull(reader, 8),
                ImageUrl = GetStringOrNull(reader, 9),
                IsRead = reader.GetInt32(10) != 0,
                IsStarred = reader.GetInt32(11) != 0,
            };
        }
    }

    /// <summary>
    /// Sets the read flag on one article. An unknown id changes no rows and raises no error.
    /// </summary>
    public void SetRead(long itemId, bool isRead) =>
        Execute("UPDATE items SET is_read = $read WHERE id = $id", ("$id", itemId), ("$read", isRead ? 1 : 0));

    public long GetMaxItemId()
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // An empty table returns 0. Because of AUTOINCREMENT, later articles always get ids
            // above this value, even after deletions.
            cmd.CommandText = "SELECT COALESCE(MAX(id), 0) FROM items";
            return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Returns articles whose id is above itemId, such as a value taken earlier from GetMaxItemId,
    /// newest sort date first. Unlike GetItemRows, it has no feed filter.
    /// </summary>
    public IReadOnlyList<ItemRow> GetItemRowsAfter(long itemId, int limit)
    {
        var result = new List<ItemRow>();
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT " + RowColumns + " FROM items i JOIN nodes n ON n.id = i.feed_id " +
                "WHERE i.id > $after ORDER BY i.sort_date DESC LIMIT $limit";
            Bind(cmd, "$after", itemId);
            Bind(cmd, "$limit", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(ReadRow(reader));
        }
        return result;
    }

    // Reused parameters: a mark-all-read touches thousands of rows, and a fresh
    // prepare + bind per row is the whole cost.
    public void SetReadMany(IReadOnlyCollection<long> itemIds, bool isRead)
    {
        // An empty set returns before taking the lock or opening a connection.
        if (itemIds.Count == 0) return;
        lock (_gate)
        {
            using var conn = Open();
            // One transaction around all the updates means a single commit for the whole batch.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE items SET is_read = $read WHERE id = $id";
            // The parameters are created once with an integer type, and only their values change
            // inside the loop.
            var readParam = cmd.Parameters.Add("$read", SqliteType.Integer);
            var idParam = cmd.Parameters.Add("$id", SqliteType.Integer);
            readParam.Value = isRead ? 1 : 0;
            foreach (var id in itemIds)
            {
                idParam.Value = id;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// The query text is kept in the description column, and smart folders are always created at
    /// top level.
    /// </summary>
    public Node AddSmartFolder(string title, string query) =>
        Insert(null, NodeKind.Smart, title, null, null, query, null);

    /// <summary>
    /// A negative refresh interval is stored as 0. Word lists that are null or whitespace-only
    /// become NULL, and any other list is trimmed.
    /// </summary>
    public void SetFeedOptions(int feedId, int refreshMinutes, bool noPopup, string? ignoreWords, string? starWords) =>
        Execute("UPDATE nodes SET refresh_minutes = $m, no_popup = $p, ignore_words = $i, star_words = $s WHERE id = $id",
            ("$id", feedId), ("$m", Math.Max(0, refreshMinutes)), ("$p", noPopup ? 1 : 0),
            ("$i", string.IsNullOrWhiteSpace(ignoreWords) ? null : ignoreWords.Trim()),
            ("$s", string.IsNullOrWhiteSpace(starWords) ? null : starWords.Trim()));

    public void SetStarred(long itemId, bool starred) =>
        Execute("UPDATE items SET is_starred = $s WHERE id = $id", ("$id", itemId), ("$s", starred ? 1 : 0));

    /// <summary>
    /// Same batched, reused-parameter pattern as SetReadMany, applied to the starred flag.
    /// </summary>
    public void SetStarredMany(IReadOnlyCollection<long> itemIds, bool starred)
    {
        if (itemIds.Count == 0) return;
        lock (_gate)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE items SET is_starred = $s WHERE id = $id";
            var sParam = cmd.Parameters.Add("$s", SqliteType.Integer);
            var idParam = cmd.Parameters.Add("$id", SqliteType.Integer);
            sParam.Value = starred ? 1 : 0;
            foreach (var id in itemIds)
            {
                idParam.Value = id;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Deletes articles one id at a time inside a single transaction, reusing one parameter. Ids
    /// that do not exist are skipped without error.
    /// </summary>
    public void DeleteItems(IReadOnlyCollection<long> itemIds)
    {
        if (itemIds.Count == 0) return;
        lock (_gate)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM items WHERE id = $id";
            var idParam = cmd.Parameters.Add("$id", SqliteType.Integer);
            foreach (var id in itemIds)
            {
                idParam.Value = id;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public void SetFeedCredentials(int feedId, string? user, string? password)
    {
        // A null or empty user name clears both columns, whatever password is passed. With a user
        // name set, a null password is stored as a protected empty string.
        var clear = string.IsNullOrEmpty(user);
        Execute("UPDATE nodes SET auth_user = $user, auth_password = $pw WHERE id = $id",
            ("$id", feedId),
            ("$user", clear ? null : user),
            ("$pw", clear ? null : Secret.Protect(password ?? "")));
    }

    public void MarkFeedsRead(IReadOnlyCollection<int> feedIds)
    {
        if (feedIds.Count == 0) return;
        // The is_read = 0 condition limits the write to rows that actually change.
        Execute("UPDATE items SET is_read = 1 WHERE is_read = 0 AND feed_id IN (" + InList(feedIds) + ")");
    }

    /// <summary>
    /// Feeds with no unread articles get no entry in the dictionary.
    /// </summary>
    public IReadOnlyDictionary<int, int> GetUnreadCounts()
    {
        var counts = new Dictionary<int, int>();
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Counts all unread rows grouped by feed, returning one row per feed.
            cmd.CommandText = "SELECT feed_id, COUNT(*) FROM items WHERE is_read = 0 GROUP BY feed_id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                counts[reader.GetInt32(0)] = reader.GetInt32(1);
        }
        return counts;
    }

    /// <summary>
    /// All right-hand expressions in a SQLite UPDATE see the row's old values. xml_url &lt;&gt;
    /// $xml therefore compares against the previous URL even though xml_url is reassigned in the
    /// same statement.
    /// </summary>
    public void UpdateFeed(int id, string title, string xmlUrl, int? parentId)
    {
        // A feed moved to another folder goes to the end of it, and a
        // feed given a new subscription URL forgets its cached validators and error.
        Execute(
            """
            UPDATE nodes SET
                title = $title,
                sort_order = CASE WHEN parent_id IS NOT $parent
                                  THEN (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM nodes WHERE parent_id IS $parent)
                                  ELSE sort_order END,
                etag = CASE WHEN xml_url <> $xml THEN NULL ELSE etag END,
                last_modified = CASE WHEN xml_url <> $xml THEN NULL ELSE last_modified END,
                last_error = CASE WHEN xml_url <> $xml THEN NULL ELSE last_error END,
                xml_url = $xml,
                parent_id = $parent
            WHERE id = $id
            """,
            ("$id", id), ("$title", title), ("$xml", xmlUrl), ("$parent", parentId));
    }

    /// <summary>
    /// Returns matching articles from the given feeds, newest sort date first, capped at limit.
    /// </summary>
    public IReadOnlyList<ItemRow> SearchItemRows(IReadOnlyCollection<int> feedIds, string query, int limit)
    {
        // Every whitespace-separated term must match (title, content, or author) — the
        // search box's filter is *contains an article's keywords*, not a phrase.
        var result = new List<ItemRow>();
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps
        // between repeated spaces. Example: "foo  100%" becomes the terms foo and 100%.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // An empty feed set, or a query with only whitespace, returns an empty list without
        // opening a connection.
        if (feedIds.Count == 0 || terms.Length == 0) return result;

        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            var sql = new System.Text.StringBuilder(
                "SELECT " + RowColumns + " FROM items i " +
                "JOIN nodes n ON n.id = i.feed_id WHERE i.feed_id IN (" + InList(feedIds) + ")");
            // Each term is ANDed on as its own parenthesised OR group. For the example above, this
            // binds $q0 to %foo% and $q1 to %100\%%.
            for (int i = 0; i < terms.Length; i++)
            {
                var name = "$q" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                sql.Append(" AND (i.title LIKE ").Append(name).Append(" ESCAPE '\\'")
                   .Append(" OR i.content LIKE ").Append(name).Append(" ESCAPE '\\'")
                   .Append(" OR i.author LIKE ").Append(name).Append(" ESCAPE '\\')");
                // Escape LIKE wildcards so "100%" is a literal string, not a query language.
                var escaped = terms[i].Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
                // The surrounding % signs make the LIKE match the term anywhere in the field.
                // SQLite's LIKE ignores case only for ASCII letters.
                Bind(cmd, name, "%" + escaped + "%");
            }
            // The limit is bound as a parameter after all the term parameters. The statement text
            // is set only once it is complete.
            sql.Append(" ORDER BY i.sort_date DESC LIMIT $limit");
            Bind(cmd, "$limit", limit);
            cmd.CommandText = sql.ToString();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(ReadRow(reader));
        }
        return result;
    }
}
