/*
 * Stores per-user social data in one SQLite file under Jellyfin's data path: profiles, wall posts,
 * follows, direct messages, blocks and shared library items. The constructor fixes the file path
 * and creates the schema. After that, every public method opens its own connection through Open,
 * runs one parameterized statement or a short batch, and disposes the connection before returning.
 * No connection or transaction is held between calls; the only state the methods share is the file
 * path and the rows themselves. Timestamps are Unix seconds produced by SQLite and flags are 0 or
 * 1 integers. The Read helpers map columns by position, so each SELECT list must keep the order
 * its helper expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using MediaBrowser.Common.Configuration;
using JellyProfiles.Models;

namespace JellyProfiles.Data;

/// <summary>
/// SQLite database — stored in Jellyfin's data folder under jellyprofiles/.
/// WAL mode enabled for concurrent reads.
/// </summary>
public class Database
{
    /// <summary>
    /// Full path of the database file, set once in the constructor and used by every Open call.
    /// </summary>
    private readonly string _dbPath;
    private readonly ILogger<Database> _logger;
    /// <summary>
    /// Creating the jellyprofiles folder does nothing when it already exists. The schema is built
    /// before the constructor returns, so a constructed instance always has its tables in place.
    /// Building the schema opens a connection, so a file that cannot be opened or created makes
    /// construction throw.
    /// </summary>
    public Database(IApplicationPaths paths, ILogger<Database> logger)
    {
        _logger = logger;
        var dir = Path.Combine(paths.DataPath, "jellyprofiles");
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "jellyprofiles.db");
        InitSchema();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this against an existing file leaves its
    /// tables and indexes untouched and can happen on every start. A column added to these
    /// definitions later would not appear in an existing table. The composite primary keys on
    /// follows and blocks, and the unique triple on shared_items, are what the INSERT OR IGNORE and
    /// ON CONFLICT statements below rely on to avoid duplicates.
    /// </summary>
    private void InitSchema()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS profiles (
                userId        TEXT PRIMARY KEY,
                isPublic      INTEGER NOT NULL DEFAULT 1,
                bio           TEXT    NOT NULL DEFAULT '',
                statusText    TEXT    NOT NULL DEFAULT '',
                statusUpdatedAt INTEGER NOT NULL DEFAULT 0,
                showWatchlist INTEGER NOT NULL DEFAULT 1,
                showFavorites INTEGER NOT NULL DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS wall_posts (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                userId    TEXT    NOT NULL,
                type      TEXT    NOT NULL,
                content   TEXT    NOT NULL DEFAULT '',
                createdAt INTEGER NOT NULL DEFAULT (strftime('%s','now'))
            );
            CREATE INDEX IF NOT EXISTS idx_wp_userid    ON wall_posts(userId);
            CREATE INDEX IF NOT EXISTS idx_wp_createdat ON wall_posts(createdAt);

            CREATE TABLE IF NOT EXISTS follows (
                followerId TEXT NOT NULL,
                followedId TEXT NOT NULL,
                createdAt  INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                PRIMARY KEY (followerId, followedId)
            );
            CREATE INDEX IF NOT EXISTS idx_fol_follower ON follows(followerId);
            CREATE INDEX IF NOT EXISTS idx_fol_followed ON follows(followedId);

            CREATE TABLE IF NOT EXISTS messages (
                id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                fromUserId          TEXT    NOT NULL,
                toUserId            TEXT    NOT NULL,
                content             TEXT    NOT NULL,
                createdAt           INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                isRead              INTEGER NOT NULL DEFAULT 0,
                isDeletedBySender   INTEGER NOT NULL DEFAULT 0,
                isDeletedByReceiver INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_msg_to   ON messages(toUserId);
            CREATE INDEX IF NOT EXISTS idx_msg_from ON messages(fromUserId);

            CREATE TABLE IF NOT EXISTS blocks (
                blockerId TEXT NOT NULL,
                blockedId TEXT NOT NULL,
                createdAt INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                PRIMARY KEY (blockerId, blockedId)
            );
            CREATE INDEX IF NOT EXISTS idx_blk_blocker ON blocks(blockerId);

            CREATE TABLE IF NOT EXISTS shared_items (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                fromUserId TEXT    NOT NULL,
                toUserId   TEXT    NOT NULL,
                itemId     TEXT    NOT NULL,
                itemName   TEXT    NOT NULL DEFAULT '',
                itemType   TEXT    NOT NULL DEFAULT '',
                createdAt  INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                isNew      INTEGER NOT NULL DEFAULT 1,
                UNIQUE(fromUserId, toUserId, itemId)
            );
            CREATE INDEX IF NOT EXISTS idx_si_to   ON shared_items(toUserId);
            CREATE INDEX IF NOT EXISTS idx_si_from ON shared_items(fromUserId);
        ";
        // A single ExecuteNonQuery runs the whole multi-statement batch.
        cmd.ExecuteNonQuery();
        _logger.LogInformation("[JellyProfiles] Database ready at {Path}", _dbPath);
    }

    // ── Profile ───────────────────────────────────────────────────────────────

    public UserProfile GetOrCreateProfile(string userId, string username)
    {
        // Reads the stored settings when a row exists. The username is never stored; it is copied
        // from the argument into the result.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT isPublic,bio,statusText,statusUpdatedAt,showWatchlist,showFavorites FROM profiles WHERE userId=$u LIMIT 1";
        cmd.Parameters.AddWithValue("$u", userId);
        using var rdr  = cmd.ExecuteReader();
        if (rdr.Read())
        {
            // Each integer flag maps to true for any nonzero value, matching the 0 or 1 that the
            // write methods store.
            return new UserProfile
            {
                UserId          = userId,
                Username        = username,
                IsPublic        = rdr.GetInt32(0) != 0,
                Bio             = rdr.GetString(1),
                StatusText      = rdr.GetString(2),
                StatusUpdatedAt = rdr.GetInt64(3),
                ShowWatchlist   = rdr.GetInt32(4) != 0,
                ShowFavorites   = rdr.GetInt32(5) != 0
            };
        }
        // Return a default profile without writing
        return new UserProfile
        {
            UserId   = userId,
            Username = username
        };
    }

    /// <summary>
    /// Creates the row, or updates only the four listed settings, so statusText and statusUpdatedAt
    /// set by UpdateStatus survive. A newly created row takes the empty status and zero time from
    /// the column defaults.
    /// </summary>
    public void UpsertProfile(string userId, bool isPublic, string bio,
        bool showWatchlist, bool showFavorites)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO profiles (userId, isPublic, bio, showWatchlist, showFavorites)
            VALUES ($u, $pub, $bio, $wl, $fav)
            ON CONFLICT(userId) DO UPDATE SET
                isPublic      = excluded.isPublic,
                bio           = excluded.bio,
                showWatchlist = excluded.showWatchlist,
                showFavorites = excluded.showFavorites";
        cmd.Parameters.AddWithValue("$u",   userId);
        cmd.Parameters.AddWithValue("$pub", isPublic     ? 1 : 0);
        cmd.Parameters.AddWithValue("$bio", bio);
        cmd.Parameters.AddWithValue("$wl",  showWatchlist ? 1 : 0);
        cmd.Parameters.AddWithValue("$fav", showFavorites ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counterpart of UpsertProfile that touches only the status fields. If the user has no row
    /// yet, bio and the flags come from the table defaults, so a first status update also stores
    /// isPublic as 1. The timestamp is the current Unix second from SQLite's clock, not the
    /// caller's.
    /// </summary>
    public void UpdateStatus(string userId, string statusText)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO profiles (userId, statusText, statusUpdatedAt)
            VALUES ($u, $s, strftime('%s','now'))
            ON CONFLICT(userId) DO UPDATE SET
                statusText      = excluded.statusText,
                statusUpdatedAt = excluded.statusUpdatedAt";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$s", statusText);
        cmd.ExecuteNonQuery();
    }

    // ── Wall posts ────────────────────────────────────────────────────────────

    public WallPost AddWallPost(string userId, string username, string type, string content)
    {
        // The INSERT and the trailing SELECT run on the same connection, so last_insert_rowid
        // returns the id of this post, and ExecuteScalar yields that value.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO wall_posts (userId, type, content, createdAt)
            VALUES ($u, $t, $c, strftime('%s','now'));
            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$t", type);
        cmd.Parameters.AddWithValue("$c", content);
        // Convert.ToInt32 narrows SQLite's 64-bit rowid to the int Id that WallPost uses.
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        // The returned CreatedAt comes from the application clock, while the stored value comes
        // from SQLite's; both are in Unix seconds.
        return new WallPost
        {
            Id = id, UserId = userId, Username = username,
            Type = type, Content = content,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
    }

    /// <summary>
    /// Pages newest first. With limit 50, offset 0 returns the 50 latest posts and offset 50
    /// returns posts 51 to 100. Username is not selected, so the returned posts leave it unset.
    /// </summary>
    public List<WallPost> GetWallPosts(string userId, int limit = 50, int offset = 0)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT id,userId,type,content,createdAt FROM wall_posts WHERE userId=$u ORDER BY createdAt DESC LIMIT $lim OFFSET $off";
        cmd.Parameters.AddWithValue("$u",   userId);
        cmd.Parameters.AddWithValue("$lim", limit);
        cmd.Parameters.AddWithValue("$off", offset);
        return ReadWallPosts(cmd);
    }

    /// <summary>
    /// The userId condition limits deletion to the post's owner. The result is false both when the
    /// id does not exist and when the post belongs to someone else.
    /// </summary>
    public bool DeleteWallPost(int id, string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM wall_posts WHERE id=$id AND userId=$u";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u",  userId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Deletes a post whoever wrote it, for a server administrator.
    /// </summary>
    public void DeleteAnyWallPost(int id)
    {
        // Unlike DeleteWallPost, this has no owner condition and returns no result, so a missing
        // id passes silently.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM wall_posts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads columns by position, so they must follow the id, userId, type, content, createdAt
    /// order of the SELECT in GetWallPosts.
    /// </summary>
    private static List<WallPost> ReadWallPosts(SqliteCommand cmd)
    {
        var list = new List<WallPost>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(new WallPost
        {
            Id = rdr.GetInt32(0), UserId = rdr.GetString(1),
            Type = rdr.GetString(2), Content = rdr.GetString(3),
            CreatedAt = rdr.GetInt64(4)
        });
        return list;
    }

    // ── Follow ────────────────────────────────────────────────────────────────

    public bool Follow(string followerId, string followedId)
    {
        // Refuses a self-follow, and any follow between users with a block in either direction,
        // before any write. Each block check opens its own connection, separate from the insert's.
        if (followerId == followedId) return false;
        if (IsBlocked(followedId, followerId)) return false;
        if (IsBlocked(followerId, followedId)) return false;
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // INSERT OR IGNORE on the (followerId, followedId) primary key turns a repeated follow
        // into zero changed rows, so an existing follow returns false rather than throwing.
        cmd.CommandText = "INSERT OR IGNORE INTO follows (followerId, followedId) VALUES ($a, $b)";
        cmd.Parameters.AddWithValue("$a", followerId);
        cmd.Parameters.AddWithValue("$b", followedId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns true only when a follow row existed and was removed.
    /// </summary>
    public bool Unfollow(string followerId, string followedId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM follows WHERE followerId=$a AND followedId=$b";
        cmd.Parameters.AddWithValue("$a", followerId);
        cmd.Parameters.AddWithValue("$b", followedId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// ExecuteScalar gives null when no row matches, so a non-null result means the follow exists.
    /// </summary>
    public bool IsFollowing(string followerId, string followedId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM follows WHERE followerId=$a AND followedId=$b LIMIT 1";
        cmd.Parameters.AddWithValue("$a", followerId);
        cmd.Parameters.AddWithValue("$b", followedId);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Counts rows where the user is on the followed side, which are their followers;
    /// GetFollowingCount counts the opposite column.
    /// </summary>
    public int GetFollowerCount(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM follows WHERE followedId=$u";
        cmd.Parameters.AddWithValue("$u", userId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int GetFollowingCount(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM follows WHERE followerId=$u";
        cmd.Parameters.AddWithValue("$u", userId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Lists newest followers first, ordered by when each follow row was created.
    /// </summary>
    public List<string> GetFollowerIds(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT followerId FROM follows WHERE followedId=$u ORDER BY createdAt DESC";
        cmd.Parameters.AddWithValue("$u", userId);
        var list = new List<string>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(rdr.GetString(0));
        return list;
    }

    /// <summary>
    /// Mirror of GetFollowerIds on the followerId column: the users this user follows, most recent
    /// first.
    /// </summary>
    public List<string> GetFollowingIds(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT followedId FROM follows WHERE followerId=$u ORDER BY createdAt DESC";
        cmd.Parameters.AddWithValue("$u", userId);
        var list = new List<string>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(rdr.GetString(0));
        return list;
    }

    // ── Messages ──────────────────────────────────────────────────────────────

    public Message SendMessage(string fromUserId, string fromUsername,
        string toUserId, string toUsername, string content)
    {
        // Inserts one message row, with isRead and both delete flags at their defaults of 0, and
        // returns its new rowid from the trailing SELECT, narrowed to int. Neither username is
        // stored; both are copied only into the returned Message.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO messages (fromUserId, toUserId, content, createdAt)
            VALUES ($f, $t, $c, strftime('%s','now'));
            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$f", fromUserId);
        cmd.Parameters.AddWithValue("$t", toUserId);
        cmd.Parameters.AddWithValue("$c", content);
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        return new Message
        {
            Id = id, FromUserId = fromUserId, FromUsername = fromUsername,
            ToUserId = toUserId, ToUsername = toUsername,
            Content = content, CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
    }

    /// <summary>
    /// $a is the viewer. Messages $a sent are hidden once $a deletes them as sender, and messages
    /// $b sent are hidden once $a deletes them as receiver, so swapping the arguments can change
    /// the result. Results are ordered oldest first, and reading the thread does not change isRead.
    /// </summary>
    public List<Message> GetThread(string userId1, string userId2)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT id,fromUserId,toUserId,content,createdAt,isRead
            FROM messages
            WHERE
              ((fromUserId=$a AND toUserId=$b AND isDeletedBySender=0)
              OR (fromUserId=$b AND toUserId=$a AND isDeletedByReceiver=0))
            ORDER BY createdAt ASC";
        cmd.Parameters.AddWithValue("$a", userId1);
        cmd.Parameters.AddWithValue("$b", userId2);
        return ReadMessages(cmd);
    }

    /// <summary>
    /// Returns one message per conversation partner: the latest one the user can still see. The
    /// CASE expressions pick the partner as whichever side of the message is not the user. The
    /// correlated subquery finds that conversation's largest visible createdAt, and the outer query
    /// keeps only rows at that time. Example: U sent A a message at 100 and A replied at 200, so
    /// the row for A is the reply. If two visible messages share the latest second, GROUP BY keeps
    /// one of them. Conversations are ordered newest first.
    /// </summary>
    public List<Message> GetInbox(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT id,fromUserId,toUserId,content,createdAt,isRead
            FROM messages m
            WHERE
              ((toUserId=$u AND isDeletedByReceiver=0)
               OR (fromUserId=$u AND isDeletedBySender=0))
              AND createdAt = (
                SELECT MAX(createdAt) FROM messages m2
                WHERE
                  ((m2.fromUserId=$u AND m2.isDeletedBySender=0 AND m2.toUserId = CASE WHEN m.fromUserId=$u THEN m.toUserId ELSE m.fromUserId END)
                   OR (m2.toUserId=$u AND m2.isDeletedByReceiver=0 AND m2.fromUserId = CASE WHEN m.fromUserId=$u THEN m.toUserId ELSE m.fromUserId END))
              )
            GROUP BY
              CASE WHEN fromUserId=$u THEN toUserId ELSE fromUserId END
            ORDER BY createdAt DESC";
        cmd.Parameters.AddWithValue("$u", userId);
        return ReadMessages(cmd);
    }

    /// <summary>
    /// Counts only messages addressed to the user that they have not deleted as receiver.
    /// </summary>
    public int GetUnreadCount(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM messages WHERE toUserId=$u AND isRead=0 AND isDeletedByReceiver=0";
        cmd.Parameters.AddWithValue("$u", userId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Only the recipient can mark a message. The result is false when the id does not exist or the
    /// user is not its recipient, and true for a match even if the message was already read.
    /// </summary>
    public bool MarkRead(int messageId, string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE messages SET isRead=1 WHERE id=$id AND toUserId=$u";
        cmd.Parameters.AddWithValue("$id", messageId);
        cmd.Parameters.AddWithValue("$u",  userId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// fromUserId is the other party and toUserId is the reader. Every unread message in that one
    /// direction is marked, including ones the reader has deleted.
    /// </summary>
    public void MarkThreadRead(string fromUserId, string toUserId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE messages SET isRead=1 WHERE fromUserId=$f AND toUserId=$t AND isRead=0";
        cmd.Parameters.AddWithValue("$f", fromUserId);
        cmd.Parameters.AddWithValue("$t", toUserId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletion is per side: the sender's or the receiver's flag is set and the row stays, so the
    /// other party still sees the message. Reading the participants and setting the flag run in one
    /// transaction. A user who is both sender and receiver has only the sender flag set. When the
    /// user is neither, nothing changes, the transaction commits and the result is false.
    /// </summary>
    public bool DeleteMessageForUser(int messageId, string userId)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var updated = false;
        using (var readCmd = conn.CreateCommand())
        {
            readCmd.Transaction = tx;
            readCmd.CommandText = "SELECT fromUserId, toUserId FROM messages WHERE id=$id LIMIT 1";
            readCmd.Parameters.AddWithValue("$id", messageId);
            using var rdr = readCmd.ExecuteReader();
            // The reader stays open while the update runs; both commands share the same connection
            // and transaction.
            if (rdr.Read())
            {
                var senderId = rdr.GetString(0);
                var receiverId = rdr.GetString(1);
                if (senderId == userId)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE messages SET isDeletedBySender=1 WHERE id=$id";
                    cmd.Parameters.AddWithValue("$id", messageId);
                    updated = cmd.ExecuteNonQuery() > 0;
                }
                else if (receiverId == userId)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE messages SET isDeletedByReceiver=1 WHERE id=$id";
                    cmd.Parameters.AddWithValue("$id", messageId);
                    updated = cmd.ExecuteNonQuery() > 0;
                }
            }
            else
            {
                // A missing id rolls back and returns false before reaching the commit below.
                tx.Rollback();
                return false;
            }
        }
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// Maps columns by position in the id, fromUserId, toUserId, content, createdAt, isRead order
    /// used by GetThread and GetInbox; usernames are left unset.
    /// </summary>
    private static List<Message> ReadMessages(SqliteCommand cmd)
    {
        var list = new List<Message>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(new Message
        {
            Id = rdr.GetInt32(0), FromUserId = rdr.GetString(1),
            ToUserId = rdr.GetString(2), Content = rdr.GetString(3),
            CreatedAt = rdr.GetInt64(4), IsRead = rdr.GetInt32(5) != 0
        });
        return list;
    }

    // ── Blocks ────────────────────────────────────────────────────────────────

    public bool Block(string blockerId, string blockedId)
    {
        // Refuses a self-block, then removes follows in both directions before recording the
        // block; Follow refuses new follows while a block exists either way. Each step uses its
        // own connection, outside any shared transaction.
        if (blockerId == blockedId) return false;
        Unfollow(blockerId, blockedId);
        Unfollow(blockedId, blockerId);
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // A repeated block hits the (blockerId, blockedId) primary key and is ignored, so the
        // method returns false, although the unfollows above have still run.
        cmd.CommandText = "INSERT OR IGNORE INTO blocks (blockerId, blockedId) VALUES ($a, $b)";
        cmd.Parameters.AddWithValue("$a", blockerId);
        cmd.Parameters.AddWithValue("$b", blockedId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Deletes only the block; follows removed by Block are not restored.
    /// </summary>
    public bool Unblock(string blockerId, string blockedId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM blocks WHERE blockerId=$a AND blockedId=$b";
        cmd.Parameters.AddWithValue("$a", blockerId);
        cmd.Parameters.AddWithValue("$b", blockedId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// The check runs in one direction only: whether blockerId blocked blockedId. Callers that need
    /// either direction call it twice, as Follow does.
    /// </summary>
    public bool IsBlocked(string blockerId, string blockedId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM blocks WHERE blockerId=$a AND blockedId=$b LIMIT 1";
        cmd.Parameters.AddWithValue("$a", blockerId);
        cmd.Parameters.AddWithValue("$b", blockedId);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Lists the users this user has blocked, most recently blocked first.
    /// </summary>
    public List<string> GetBlockedIds(string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT blockedId FROM blocks WHERE blockerId=$u ORDER BY createdAt DESC";
        cmd.Parameters.AddWithValue("$u", userId);
        var list = new List<string>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(rdr.GetString(0));
        return list;
    }

    // ── Share ─────────────────────────────────────────────────────────────────

    public SharedItem ShareItem(string fromUserId, string toUserId,
        string itemId, string itemName, string itemType)
    {
        // Re-sharing the same item from the same sender to the same recipient hits the unique
        // triple and updates that row in place. Name and type are refreshed, createdAt moves to
        // now and isNew returns to 1, while the id is kept. The trailing SELECT looks the id up by
        // the triple, so it works on both the insert path and the update path.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO shared_items (fromUserId, toUserId, itemId, itemName, itemType, createdAt, isNew)
            VALUES ($f, $t, $i, $n, $ty, strftime('%s','now'), 1)
            ON CONFLICT(fromUserId, toUserId, itemId) DO UPDATE SET
                itemName  = excluded.itemName,
                itemType  = excluded.itemType,
                createdAt = excluded.createdAt,
                isNew     = 1;
            SELECT id FROM shared_items WHERE fromUserId=$f AND toUserId=$t AND itemId=$i;";
        cmd.Parameters.AddWithValue("$f",  fromUserId);
        cmd.Parameters.AddWithValue("$t",  toUserId);
        cmd.Parameters.AddWithValue("$i",  itemId);
        cmd.Parameters.AddWithValue("$n",  itemName);
        cmd.Parameters.AddWithValue("$ty", itemType);
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        return new SharedItem
        {
            Id = id, FromUserId = fromUserId, ToUserId = toUserId,
            ItemId = itemId, ItemName = itemName, ItemType = itemType,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), IsNew = true
        };
    }

    /// <summary>
    /// Returns senders grouped — one row per sender with count and whether any are new.
    /// </summary>
    public List<ShareSender> GetSharedInbox(string toUserId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Example: a sender with three shares to this user, one still new, gives total 3 and
        // newCount 1, so Count is 3 and HasNew is true. Senders are ordered by their most recent
        // share.
        cmd.CommandText = @"
            SELECT fromUserId,
                   COUNT(*)                                      AS total,
                   SUM(CASE WHEN isNew = 1 THEN 1 ELSE 0 END)   AS newCount,
                   MAX(createdAt)                                AS latest
            FROM shared_items
            WHERE toUserId = $t
            GROUP BY fromUserId
            ORDER BY latest DESC";
        cmd.Parameters.AddWithValue("$t", toUserId);
        var list = new List<ShareSender>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(new ShareSender
        {
            FromUserId = rdr.GetString(0),
            Count      = rdr.GetInt32(1),
            HasNew     = rdr.GetInt32(2) > 0,
            LatestAt   = rdr.GetInt64(3)
        });
        return list;
    }

    /// <summary>Returns all shares from a specific sender to the given recipient.</summary>
    public List<SharedItem> GetSharedFrom(string fromUserId, string toUserId)
    {
        // Leaves isNew unchanged; MarkSharesSeen clears it for the same pair.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT id, fromUserId, toUserId, itemId, itemName, itemType, createdAt, isNew
            FROM shared_items
            WHERE fromUserId = $f AND toUserId = $t
            ORDER BY createdAt DESC";
        cmd.Parameters.AddWithValue("$f", fromUserId);
        cmd.Parameters.AddWithValue("$t", toUserId);
        return ReadSharedItems(cmd);
    }

    /// <summary>
    /// Removes the share row outright, and only when toUserId is its recipient; returns false when
    /// nothing matched.
    /// </summary>
    public bool DismissShare(int id, string toUserId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM shared_items WHERE id=$id AND toUserId=$t";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$t",  toUserId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Clears isNew for one sender's shares to this recipient. That makes HasNew false for that
    /// sender in GetSharedInbox and lowers GetUnseenShareCount.
    /// </summary>
    public void MarkSharesSeen(string fromUserId, string toUserId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE shared_items SET isNew=0 WHERE fromUserId=$f AND toUserId=$t AND isNew=1";
        cmd.Parameters.AddWithValue("$f", fromUserId);
        cmd.Parameters.AddWithValue("$t", toUserId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts new shares from all senders together, unlike the per-sender counts in GetSharedInbox.
    /// </summary>
    public int GetUnseenShareCount(string toUserId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM shared_items WHERE toUserId=$t AND isNew=1";
        cmd.Parameters.AddWithValue("$t", toUserId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Maps columns by position, so they must match the column order of the SELECT in
    /// GetSharedFrom.
    /// </summary>
    private static List<SharedItem> ReadSharedItems(SqliteCommand cmd)
    {
        var list = new List<SharedItem>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add(new SharedItem
        {
            Id = rdr.GetInt32(0), FromUserId = rdr.GetString(1),
            ToUserId = rdr.GetString(2), ItemId = rdr.GetString(3),
            ItemName = rdr.GetString(4), ItemType = rdr.GetString(5),
            CreatedAt = rdr.GetInt64(6), IsNew = rdr.GetInt32(7) != 0
        });
        return list;
    }
}
