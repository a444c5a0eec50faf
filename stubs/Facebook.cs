// Stand-in for the Facebook SDK for Unity with Facebook's sign-in dialog and Graph API: it keeps the accounts
// the host gives it (FacebookServer) and answers from them. Only the members the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace Facebook.Unity
{
    public interface IResult
    {
        string Error { get; }
        bool Cancelled { get; }
        string RawResult { get; }
    }

    public interface IGraphResult : IResult
    {
        Texture2D Texture { get; }
    }

    class Result : IGraphResult
    {
        public string Error { get; set; }
        public bool Cancelled { get; set; }
        public string RawResult { get; set; }
        public Texture2D Texture { get; set; }
    }

    public enum HttpMethod { GET }

    public class AccessToken
    {
        // Kept as the SDK keeps it on the device: until LogOut, across restarts of the scene.
        public static AccessToken CurrentAccessToken { get; internal set; }
        public string UserId { get; internal set; }
        public string TokenString { get; internal set; }
    }

    public class Account
    {
        public string FirstName;
        public List<string> FriendIds = new List<string>();
    }

    // Facebook's side: the accounts, and the account that the next login dialog signs in (null cancels it).
    public static class FacebookServer
    {
        public static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public static string DialogSignsIn;
    }

    public static class FB
    {
        public static bool IsLoggedIn => AccessToken.CurrentAccessToken != null;

        public static void Init(Action onInitComplete, Action<bool> onHideUnity) => onInitComplete();

        public static void LogInWithReadPermissions(IEnumerable<string> permissions, Action<IResult> callback)
        {
            var id = FacebookServer.DialogSignsIn;
            if (id == null || !FacebookServer.Accounts.ContainsKey(id))
            {
                callback(new Result { Cancelled = true });
                return;
            }
            var token = new AccessToken { UserId = id, TokenString = Guid.NewGuid().ToString("N") };
            AccessToken.CurrentAccessToken = token;
            callback(new Result { RawResult = JsonSerializer.Serialize(new { user_id = id, access_token = token.TokenString }) });
        }

        public static void LogOut() => AccessToken.CurrentAccessToken = null;

        // Answers /me (id, first_name), /me/friends and /{id}/picture for the signed-in account.
        public static void API(string query, HttpMethod method, Action<IGraphResult> callback)
        {
            var path = query.Split('?')[0].Trim('/').Split('/');
            var me = AccessToken.CurrentAccessToken?.UserId;
            var id = path[0] == "me" ? me : path[0];
            var edge = path.Length > 1 ? path[1] : "";
            var result = new Result();
            if (me == null || !FacebookServer.Accounts.TryGetValue(me, out var account))
                result.Error = "Not signed in";
            else if (edge == "picture")
                result.Texture = new Texture2D(50, 50) { name = id };
            else if (id == me && edge == "")
                result.RawResult = JsonSerializer.Serialize(new Dictionary<string, string> { ["id"] = me, ["first_name"] = account.FirstName });
            else if (id == me && edge == "friends")
                result.RawResult = JsonSerializer.Serialize(new { data = account.FriendIds.Select(f => new { id = f }) });
            else
                result.Error = "Unsupported request: " + query;
            callback(result);
        }
    }
}

namespace Facebook.MiniJSON
{
    // JSON read into Dictionary<string, object>, List<object>, string, long, double, bool and null.
    public static class Json
    {
        public static object Deserialize(string json) => Read(JsonDocument.Parse(json).RootElement);

        static object Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object: return element.EnumerateObject().ToDictionary(p => p.Name, p => Read(p.Value));
                case JsonValueKind.Array: return element.EnumerateArray().Select(Read).ToList();
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.Number: return element.TryGetInt64(out var number) ? number : (object)element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
