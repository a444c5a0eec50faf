// Stand-in for the Parse SDK for Unity with a Parse backend kept in memory for the life of the process:
// rows per class, saved and queried off the calling thread as the SDK's tasks are. Only the members the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Parse
{
    public class ParseException : Exception
    {
        public int Code { get; }
        public ParseException(int code, string message) : base(message) { Code = code; }
    }

    public class ParseObject
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();
        readonly HashSet<string> dirty = new HashSet<string>();
        public string ClassName { get; }
        public string ObjectId { get; internal set; }
        public ParseObject(string className) { ClassName = className; }

        public object this[string key]
        {
            get { lock (fields) return fields[key]; }
            set { lock (fields) { fields[key] = value; dirty.Add(key); } }
        }

        public T Get<T>(string key) => (T)this[key];
        public bool IsKeyDirty(string key) { lock (fields) return dirty.Contains(key); }
        public static ParseQuery GetQuery(string className) => new ParseQuery(className);

        // Stores the changed keys; a new row gets its ObjectId.
        public Task SaveAsync()
        {
            Dictionary<string, object> changes;
            lock (fields) { changes = dirty.ToDictionary(k => k, k => fields[k]); dirty.Clear(); }
            return ParseServer.Run(() =>
            {
                if (ObjectId == null) ObjectId = Guid.NewGuid().ToString("N").Substring(0, 10);
                var table = ParseServer.Table(ClassName);
                if (!table.TryGetValue(ObjectId, out var row)) table[ObjectId] = row = new Dictionary<string, object>();
                foreach (var change in changes) row[change.Key] = change.Value;
                return true;
            });
        }

        // A row as the SDK hands it out: its own copy, with pointers to other rows by ObjectId only.
        internal static ParseObject FromRow(string className, string objectId, IDictionary<string, object> row, ICollection<string> include)
        {
            var result = className == "_User" ? new ParseUser() : new ParseObject(className);
            result.ObjectId = objectId;
            foreach (var pair in row)
            {
                var value = pair.Value;
                if (value is ParseObject pointer)
                    value = FromRow(pointer.ClassName, pointer.ObjectId, include.Contains(pair.Key) ? ParseServer.Table(pointer.ClassName)[pointer.ObjectId] : new Dictionary<string, object>(), new string[0]);
                result.fields[pair.Key] = value;
            }
            return result;
        }
    }

    public class ParseUser : ParseObject
    {
        public static ParseUser CurrentUser { get; private set; }
        public ParseUser() : base("_User") { }
        public string Username => (string)this["username"];

        public static Task LogOutAsync()
        {
            CurrentUser = null;
            return Task.CompletedTask;
        }

        // Signs in the user linked to this Facebook id, creating one the first time.
        internal static Task<ParseUser> LogInWithFacebook(string facebookId, string accessToken) => ParseServer.Run(() =>
        {
            if (string.IsNullOrEmpty(facebookId) || string.IsNullOrEmpty(accessToken))
                throw new ParseException(101, "Facebook id and access token are required.");
            var users = ParseServer.Table("_User");
            var linked = users.FirstOrDefault(u => Equals(u.Value["facebookId"], facebookId)).Key;
            if (linked == null)
            {
                linked = Guid.NewGuid().ToString("N").Substring(0, 10);
                users[linked] = new Dictionary<string, object> { ["username"] = Guid.NewGuid().ToString("N").Substring(0, 25), ["facebookId"] = facebookId };
            }
            return CurrentUser = (ParseUser)FromRow("_User", linked, users[linked], new string[0]);
        });
    }

    public static class ParseFacebookUtils
    {
        /// <summary>
        /// The expiration is ignored here, while the Parse SDK sends it with the id and token as
        /// the user's Facebook auth data.
        /// </summary>
        public static Task<ParseUser> LogInAsync(string userId, string accessToken, DateTime expiration) => ParseUser.LogInWithFacebook(userId, accessToken);
    }

    public class ParseQuery
    {
        readonly string className;
        readonly List<Func<IDictionary<string, object>, bool>> conditions = new List<Func<IDictionary<string, object>, bool>>();
        readonly List<string> include = new List<string>();
        string orderKey;
        bool descending;
        int limit = 100;
        internal ParseQuery(string className) { this.className = className; }

        static object Value(IDictionary<string, object> row, string key) => row.TryGetValue(key, out var value) ? value : null;

        // Compares as the database does: a number never equals text, a row equals a pointer to it.
        public ParseQuery WhereEqualTo(string key, object value)
        {
            conditions.Add(row => Value(row, key) is ParseObject pointer ? pointer.ObjectId == (value as ParseObject)?.ObjectId : Equals(Value(row, key), value));
            return this;
        }

        public ParseQuery WhereMatches(string key, string regex, string modifiers)
        {
            // The modifiers are ignored here, so "i" does not make the match case-insensitive as
            // it does in Parse.
            conditions.Add(row => Value(row, key) is string text && Regex.IsMatch(text, regex));
            return this;
        }

        public ParseQuery Include(string key) { include.Add(key); return this; }
        public ParseQuery OrderBy(string key) { orderKey = key; descending = false; return this; }
        public ParseQuery OrderByDescending(string key) { orderKey = key; descending = true; return this; }
        public ParseQuery Limit(int count) { limit = count; return this; }

        public Task<IEnumerable<ParseObject>> FindAsync() => ParseServer.Run(() =>
        {
            var rows = ParseServer.Table(className).Where(row => conditions.All(c => c(row.Value)));
            if (orderKey != null)
                rows = descending ? rows.OrderByDescending(row => Value(row.Value, orderKey)) : rows.OrderBy(row => Value(row.Value, orderKey));
            return rows.Take(limit).Select(row => ParseObject.FromRow(className, row.Key, row.Value, include)).ToList().AsEnumerable();
        });
    }

    // The backend's side: the stored rows, and how many requests are still being answered.
    public static class ParseServer
    {
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> tables = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
        static int pending;
        public static int Pending => Volatile.Read(ref pending);

        internal static Dictionary<string, Dictionary<string, object>> Table(string className) =>
            tables.TryGetValue(className, out var table) ? table : tables[className] = new Dictionary<string, Dictionary<string, object>>();

        // Answers a request on a worker thread, one request at a time.
        internal static Task<T> Run<T>(Func<T> request)
        {
            Interlocked.Increment(ref pending);
            return Task.Run(() =>
            {
                try { lock (tables) return request(); }
                finally { Interlocked.Decrement(ref pending); }
            });
        }
    }
}
