/*
 * Links the player to Facebook and a Parse backend. Local booster, gem, life, ticket and
 * unlocked-level values are mirrored into a "playerdata" row, and best results per level go into
 * "FBUserScore" rows. On a fresh login the flow is LoginCallBack, then parseLogin, then a Graph
 * "/me" request, then FBAPICallBack, which calls InitUserData and saves the profile; InitUserData
 * then chains ParseLSInit to load boosters, level stars and friends' map positions. Each Parse
 * task is polled once per frame inside a coroutine, and results pass through the static UserData
 * dictionaries and the static resultsExists flag. The PlayerPrefs "OnfirstLogin" flag becomes 1
 * once map loading finishes, so later starts go straight to InitUserData.
 */
using Facebook.MiniJSON;
using Facebook.Unity;
using Parse;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading.Tasks;
using System.Linq;
using Assets.Plugins.SmartLevelsMap.Scripts;
/// <summary>
/// One leaderboard entry; GetLevelScore and GetLevelUserScore fill only playername, userid (the
/// Parse user's object id) and score.
/// </summary>
[Serializable]
public class Score
{
    public string userid { get; set; }
    public string fbID { get; set; }
    public int score { get; set; }
    public string playername { get; set; }
    public int position { get; set; }
    public Sprite userImage { get; set; }
}
/// <summary>
/// Shared caches: levelStars and levelScores are keyed by level number, boosters by playerdata
/// column name (Boost_0 to Boost_7, Gems_, Lifes_, Tickets_, UserLevels_). They are written from
/// Parse task continuations in GetUserLevelStars and GetUserData.
/// </summary>
public static class UserData
{
    public static Dictionary<int, int> levelStars = new Dictionary<int, int>();
    public static Dictionary<int, int> levelScores = new Dictionary<int, int>();
    public static Dictionary<string, string> boosters = new Dictionary<string, string>();
}
/// <summary>
/// A playerdata row reduced to the Facebook id and unlocked level that GetMapData needs to place an
/// avatar; userImage is not set here.
/// </summary>
public class FriendsOnMap
{
    public string fbID { get; set; }
    public int level { get; set; }
    public Sprite userImage { get; set; }
}

public class SocialController : MonoBehaviour
{
    /// <summary>
    /// Each entry is cast to Dictionary&lt;string, object&gt; and its "id" to string in
    /// GetBestScoreFriends and GetMapData, so entries must have that shape or the casts throw.
    /// </summary>
    public List<object> Friends;
    /// <summary>
    /// Prefab cloned once per avatar by LoadFriedsMapData.
    /// </summary>
    public GameObject friendAvatar_;
    public GameObject mapFriendsParent;
    private string lastResponse = string.Empty;
    private string status = "Ready";
    /// <summary>
    /// Shown while login and map data load; hidden on a login error, a failed Parse login, or when
    /// GetMapData finishes.
    /// </summary>
    public GameObject loadingImage;
    /// <summary>
    /// Static and shared by GetBestScoreFriends and GetMapData: each resets it to false and sets it
    /// true if its query returns a row.
    /// </summary>
    public static bool resultsExists;
    /// <summary>
    /// Avatars created by LoadFriedsMapData; GetMapData destroys and clears them before placing new
    /// ones, so repeated loads do not stack duplicates.
    /// </summary>
    private List<AvatarManager> friendsOnMapList = new List<AvatarManager>();
    /// <summary>
    /// String snapshots of local PlayerPrefs taken by getDataFromUser; saveUserProfile uses them
    /// only when it creates a new playerdata row.
    /// </summary>
    private string bombValue, extraMovesValue, extraTimeValue, handValue, colorful_bombValue, packageValue, stripesValue, randomColorValue, userLevel;
    public static SocialController Instance = null;

    protected string LastResponse
    {
        get
        {
            return this.lastResponse;
        }

        set
        {
            this.lastResponse = value;
        }
    }
    protected string Status
    {
        get
        {
            return this.status;
        }

        set
        {
            this.status = value;
        }
    }

    /// <summary>
    /// Publishes the singleton and starts SDK init; facebookInited runs when init completes and
    /// OnHideUnity when the SDK changes game visibility.
    /// </summary>
    public void Awake()
    {
        Instance = this;

        FB.Init(facebookInited, OnHideUnity);
    }

    /// <summary>
    /// Each PlayerPrefs key is the BoostType name, since "" + BoostType.Bomb gives "Bomb". A
    /// missing key reads as 0, so the snapshot is "0".
    /// </summary>
    public void getDataFromUser()
    {
        bombValue = PlayerPrefs.GetInt("" + BoostType.Bomb).ToString();
        extraMovesValue = PlayerPrefs.GetInt("" + BoostType.ExtraMoves).ToString();
        extraTimeValue = PlayerPrefs.GetInt("" + BoostType.ExtraTime).ToString();
        handValue = PlayerPrefs.GetInt("" + BoostType.Hand).ToString();
        colorful_bombValue = PlayerPrefs.GetInt("" + BoostType.Colorful_bomb).ToString();
        packageValue = PlayerPrefs.GetInt("" + BoostType.Packages).ToString();
        stripesValue = PlayerPrefs.GetInt("" + BoostType.Stripes).ToString();
        randomColorValue = PlayerPrefs.GetInt("" + BoostType.Random_color).ToString();
        // Stored later as the UserLevels_ column, which GetMapData parses back to an int to place
        // the player's avatar.
        userLevel = PlayerPrefs.GetInt("CurrentUnlockedLevel").ToString();
    }
    /// <summary>
    /// Acts only when a Facebook session already exists at startup. OnfirstLogin 0 (never set)
    /// means map loading never finished, so the full Parse login runs; otherwise it goes straight
    /// to InitUserData without a new Parse login.
    /// </summary>
    private void facebookInited()
    {

        if (FB.IsLoggedIn)
        {
            // Friend pictures are requested first; LoadFriedsMapData later looks friends up by id
            // in FacebookManager.THIS.listfrinds to choose avatar sprites.
            FacebookManager.THIS.GetFriendsPicture();
            FacebookManager.THIS.GetUserDataOnMap();
            if (PlayerPrefs.GetInt("OnfirstLogin") == 0)
            {
                StartCoroutine(parseLogin());
            }
            else
            {
                InitUserData();
            }
        }
    }

    /// <summary>
    /// Only logs when the SDK hides the game; nothing is paused here.
    /// </summary>
    private void OnHideUnity(bool isGameShown)
    {
        if (!isGameShown)
        {
            Debug.Log(" Failed ");
        }
    }

    /// <summary>
    /// Does nothing when already logged in; the result goes to LoginCallBack.
    /// </summary>
    public void LoginToFacebook()
    {

        if (!FB.IsLoggedIn)
        {
            var permissions = new List<string>() { "public_profile", "email", "user_friends" };
            FB.LogInWithReadPermissions(permissions, LoginCallBack);
        }
    }
    /// <summary>
    /// Ends both sessions; the Parse logout task is not awaited. The stored FBUserID and
    /// OnfirstLogin stay, so InitUserData can compare the next account with the stored id.
    /// </summary>
    public static void FBLogout()
    {
        FB.LogOut();
        ParseUser.LogOutAsync();
    }
    /// <summary>
    /// Three cases: no result, error or cancel (both hide the loader and stop), or a non-empty raw
    /// result that continues to the Parse login.
    /// </summary>
    protected void LoginCallBack(IResult result)
    {
        if (result == null)
        {
            LastResponse = "Null Response\n";
            loadingImage.SetActive(false);
            return;
        }

        if (!string.IsNullOrEmpty(result.Error) || result.Cancelled)
        {
            this.Status = "Error - or Cancelled , Check log for details";
            LastResponse = "Error Response:\n" + result.Error;
            loadingImage.SetActive(false);
        }
        else if (!string.IsNullOrEmpty(result.RawResult))
        {
            // A successful login also fetches friend data and shows the loader until GetMapData
            // hides it.
            FacebookManager.THIS.GetFriendsPicture();
            FacebookManager.THIS.GetUserDataOnMap();
            loadingImage.SetActive(true);
            // The menu is found by name under "CanvasGlobal" each time; it is hidden only if it is
            // open.
            if (GameObject.Find("CanvasGlobal").transform.Find("LoginFBMenu").gameObject.activeSelf)
            {
                GameObject.Find("CanvasGlobal").transform.Find("LoginFBMenu").gameObject.SetActive(false);
            }
            StartCoroutine(parseLogin());
        }
    }


    /// <summary>
    /// Polling IsCompleted once per frame keeps the code after the wait in the coroutine on Unity's
    /// main thread, where PlayerPrefs and FB calls are made.
    /// </summary>
    IEnumerator parseLogin()
    {
        if (FB.IsLoggedIn)
        {
            AccessToken aToken = AccessToken.CurrentAccessToken;
            Task<ParseUser> loginTask =
                ParseFacebookUtils.LogInAsync(aToken.UserId, aToken.TokenString, DateTime.Now);
            while (!loginTask.IsCompleted)
            {
                yield return null;
            }

            // On failure the loader is hidden and each inner exception is logged, then the flow
            // stops.
            if (loginTask.IsFaulted || loginTask.IsCanceled)
            {
                loadingImage.SetActive(false);
                foreach (Exception e in loginTask.Exception.InnerExceptions)
                {
                    ParseException parseException = (ParseException)e;
                    Debug.Log("ParseLogin: Erroe Message " + parseException.Message);
                    Debug.Log("ParseLogin: Erroe code " + parseException.Code);
                }
            }
            else
            {
                // Snapshot local progress before the profile request, because a new playerdata row
                // built in saveUserProfile is seeded from these fields.
                getDataFromUser();
                // The id is stored only when none is stored yet, so InitUserData can still detect
                // a different account later.
                if (!PlayerPrefs.HasKey("FBUserID") || PlayerPrefs.GetString("FBUserID") == null)
                {
                    PlayerPrefs.SetString("FBUserID", AccessToken.CurrentAccessToken.UserId);
                }
                // Only first_name and id are requested; FBAPICallBack continues the flow.
                FB.API("/me?fields=first_name,id", HttpMethod.GET, FBAPICallBack);
            }
        }

    }

    /// <summary>
    /// Runs the three loads in order, each waiting for the previous one: boosters, then level stars
    /// unless UserUpdatedData.maxlevelsUpdated is set, then friends on the map, with a frame-end
    /// wait between steps.
    /// </summary>
    public IEnumerator ParseLSInit(){
        yield return StartCoroutine(GetUserData());
        yield return new WaitForEndOfFrame();
        if(!UserUpdatedData.maxlevelsUpdated){
            yield return StartCoroutine(GetUserLevelStars());
        }
        yield return new WaitForEndOfFrame();
        yield return StartCoroutine(GetMapData());
    }

    /// <summary>
    /// A stored id that differs from the logged-in one means another account played here. For
    /// example, stored "11" and current "22" wipe map progress, reset InitScript data, retake the
    /// snapshot and store "22" before loading server data.
    /// </summary>
    private void InitUserData(){
        if(PlayerPrefs.GetString("FBUserID") != AccessToken.CurrentAccessToken.UserId){
            LevelsMap.ClearAllProgress();
            InitScript.Instance.DataReset();
            getDataFromUser();
            PlayerPrefs.SetString("FBUserID", AccessToken.CurrentAccessToken.UserId);
        }
        UserUpdatedData.Instance.UpdateDataOnFbLogin();

        StartCoroutine(ParseLSInit());
    }
    /// <summary>
    /// Turns the "/me" response into a flat profile dictionary, then starts loading user data and
    /// saving the profile.
    /// </summary>
    private void FBAPICallBack(IGraphResult result)
    {
        if (!string.IsNullOrEmpty(result.Error) || result.Cancelled)
        {
            Debug.Log(result.Error);
            return;
        }
        else if (!string.IsNullOrEmpty(result.RawResult))
        {
            // Json.Deserialize returns a dictionary for a JSON object; the as-cast gives null for
            // any other shape.
            var dict = Json.Deserialize(result.RawResult) as Dictionary<string, object>;
            Dictionary<string, string> profile = new Dictionary<string, string>();

            // getDataValueForKey returns an empty string for absent keys; gender and birthday are
            // not in the requested fields, so they normally end up empty.
            profile["facebookId"] = getDataValueForKey(dict, "id");
            profile["name"] = getDataValueForKey(dict, "first_name");
            object location;
            if (dict.TryGetValue("location", out location))
            {
                // Location is read as a nested object whose "name" is the place string.
                profile["location"] = (string)((Dictionary<string, object>)location)["name"];
            }
            profile["gender"] = getDataValueForKey(dict, "gender");
            profile["birthday"] = getDataValueForKey(dict, "birthday");
            // The picture URL is built only when an id is present.
            if (profile["facebookId"] != string.Empty)
            {
                profile["pictureURL"] = "https://graph.facebook.com/" + profile["facebookId"] + "/picture?type=large&return_ssl_resources=1";
            }
            // Empty values are dropped, so the stored profile holds only known fields; for example
            // {facebookId:"11", name:"x", gender:""} keeps just facebookId and name (plus
            // pictureURL).
            var emptyProfileKeys = (from pair in profile
                                    where string.IsNullOrEmpty(pair.Value)
                                    select pair.Key).ToList();

            foreach (var profileKey in emptyProfileKeys)
            {
                profile.Remove(profileKey);
            }
            // InitUserData and saveUserProfile start together; the playerdata row created by
            // saveUserProfile may not exist yet when GetUserData queries it. InitUserData goes first,
            // so a new row holds the values left after another account's progress is wiped.
            InitUserData();
            StartCoroutine(saveUserProfile(profile));
        }
    }

    /// <summary>
    /// Sets one column on every playerdata row of the current Parse user. Each save is started
    /// without waiting, so the coroutine ends when the query and loop finish, not when the saves
    /// do.
    /// </summary>
    IEnumerator saveUserData(string key, string value)
    {
        var scores = ParseObject.GetQuery("playerdata")
            .WhereEqualTo("userid", ParseUser.CurrentUser);
        var submitscore = scores.FindAsync().ContinueWith(t =>
        {
            var results = t.Result;
            foreach (var row in results.ToList<ParseObject>())
            {
                row[key] = value;
                row.SaveAsync();
            }
        });
        while (!submitscore.IsCompleted)
            yield return null;
    }
    /// <summary>
    /// Replaces UserData.boosters before querying, so when the user has no row an empty dictionary
    /// is handed on. Only the first row is read, and each column is read as a string.
    /// </summary>
    IEnumerator GetUserData()
    {
        UserData.boosters = new Dictionary<string, string>();
        var scores = ParseObject.GetQuery("playerdata")
      .WhereEqualTo("userid", ParseUser.CurrentUser);
        var submitscore = scores.FindAsync().ContinueWith(t =>
        {
            if (t.Result.ToList().Count > 0)
            {
                UserData.boosters.Clear();
                var data = t.Result.FirstOrDefault();
                UserData.boosters.Add("Boost_0", data.Get<string>("Boost_0"));
                UserData.boosters.Add("Boost_1", data.Get<string>("Boost_1"));
                UserData.boosters.Add("Boost_2", data.Get<string>("Boost_2"));
                UserData.boosters.Add("Boost_3", data.Get<string>("Boost_3"));
                UserData.boosters.Add("Boost_4", data.Get<string>("Boost_4"));
                UserData.boosters.Add("Boost_5", data.Get<string>("Boost_5"));
                UserData.boosters.Add("Boost_6", data.Get<string>("Boost_6"));
                UserData.boosters.Add("Boost_7", data.Get<string>("Boost_7"));
                UserData.boosters.Add("Gems_", data.Get<string>("Gems_"));
                UserData.boosters.Add("Lifes_", data.Get<string>("Lifes_"));
                UserData.boosters.Add("Tickets_", data.Get<string>("Tickets_"));
                UserData.boosters.Add("UserLevels_", data.Get<string>("UserLevels_"));
            }
        });
        while (!submitscore.IsCompleted)
            yield return null;

        // This always holds after the wait, so server data, or the empty dictionary, is always
        // passed to UserUpdatedData.
        if (submitscore.IsCompleted)
        {
            UserUpdatedData.Instance.GetBoosterdataFromServer(UserData.boosters);
        }
    }
    /// <summary>
    /// Attaches the profile to the Parse user and goes on only when Parse reports the "profile" key
    /// as having unsaved changes.
    /// </summary>
    IEnumerator saveUserProfile(Dictionary<string, string> profile)
    {
        ParseUser user = ParseUser.CurrentUser;
        user["profile"] = profile;
        Debug.Log("user.IsKeyDirty(profile) = " + user.IsKeyDirty("profile"));
        if (user.IsKeyDirty("profile"))
        {
            user["displayname"] = profile["name"];
            user.SaveAsync();
            // Creates a playerdata row only if the user has none, seeded from the local snapshots
            // and InitScript statics; existing rows are left unchanged here.
            var scores = ParseObject.GetQuery("playerdata")
                .WhereEqualTo("userid", ParseUser.CurrentUser);
            var submitscore = scores.FindAsync().ContinueWith(t =>
            {
                if (t.Result.ToList().Count == 0)
                {
                    var scores2 = new ParseObject("playerdata");
                    scores2["Boost_" + (int)BoostType.Bomb] = bombValue;
                    scores2["Boost_" + (int)BoostType.ExtraMoves] = extraMovesValue;
                    scores2["Boost_" + (int)BoostType.ExtraTime] = extraTimeValue;
                    scores2["Boost_" + (int)BoostType.Hand] = handValue;
                    scores2["Boost_" + (int)BoostType.Colorful_bomb] = colorful_bombValue;
                    scores2["Boost_" + (int)BoostType.Random_color] = randomColorValue;
                    scores2["Boost_" + (int)BoostType.Packages] = packageValue;
                    scores2["Boost_" + (int)BoostType.Stripes] = stripesValue;
                    scores2["Gems_"] = InitScript.Gems.ToString();
                    scores2["Lifes_"] = InitScript.lifes.ToString();
                    scores2["Tickets_"] = InitScript.Tickets.ToString();
                    scores2["UserLevels_"] = userLevel;
                    // fbid lets GetMapData find this row by Facebook id when matching friends.
                    scores2["fbid"] = AccessToken.CurrentAccessToken.UserId;
                    scores2["userid"] = ParseUser.CurrentUser;
                    scores2.SaveAsync();
                }
            });

            while (!submitscore.IsCompleted)
                yield return null;
        }
    }
    /// <summary>
    /// Returns the string for a key or an empty string if absent; a non-string value makes the cast
    /// throw.
    /// </summary>
    string getDataValueForKey(Dictionary<string, object> dict, string key)
    {
        object objectForKey;
        if (dict.TryGetValue(key, out objectForKey))
        {
            return (string)objectForKey;
        }

        return string.Empty;
    }
    /// <summary>
    /// Keeps one best result per user and level. If not logged in, it yields false and ends. The
    /// level is stored as a string.
    /// </summary>
    IEnumerator SaveScore(int level, int score, int stars)
    {

        if (!FB.IsLoggedIn)
        {
            yield return false;
        }
        else
        {
            var scores = ParseObject.GetQuery("FBUserScore")
                .WhereEqualTo("userid", ParseUser.CurrentUser)
                .WhereEqualTo("level", level.ToString());
            int oldscore = 0;
            var submitscore = scores.FindAsync().ContinueWith(t =>
            {
                // Existing rows are updated only on a higher score, and stars change only together
                // with the score. For example, old 1200 and new 1500 saves 1500 with the new
                // stars; new 900 changes nothing.
                var result = t.Result;
                if (result.ToList<ParseObject>().Count() > 0)
                {
                    foreach (var row in result)
                    {
                        oldscore = row.Get<int>("score");
                        if (score > oldscore)
                        {
                            row["score"] = score;
                            row["stars"] = stars;
                            row.SaveAsync();
                        }
                    }
                }
                else
                {
                    var scores2 = new ParseObject("FBUserScore");
                    scores2["userid"] = ParseUser.CurrentUser;
                    scores2["score"] = score;
                    scores2["level"] = level.ToString();
                    scores2["stars"] = stars;
                    scores2["fbID"] = AccessToken.CurrentAccessToken.UserId;
                    scores2.SaveAsync();
                }
            });

            while (!submitscore.IsCompleted)
                yield return null;
        }
    }
    /// <summary>
    /// Queries the top ten rows for a level across all users, including the linked user so its
    /// username can be read. The list is returned at once; the continuation adds entries to it when
    /// the query completes.
    /// </summary>
    public static List<Score> GetLevelScore(int level)
    {
        List<Score> listscore = new List<Score>();
        var scores = ParseObject.GetQuery("FBUserScore")
            .Include("userid")
            .WhereEqualTo("level", level.ToString())
            .OrderByDescending("score")
            .Limit(10);

        var submitscore = scores.FindAsync().ContinueWith(t =>
        {
            var result = t.Result;
            Debug.Log(result.ToList().Count + " get level");
            foreach (var row in result)
            {
                Score sc = new Score();
                ParseUser user = row.Get<ParseUser>("userid");
                sc.playername = user.Username;
                sc.userid = user.ObjectId;
                sc.score = row.Get<int>("score");
                listscore.Add(sc);
            }
        });
        return listscore;
    }
    /// <summary>
    /// Same as GetLevelScore but limited to the current user's rows.
    /// </summary>
    public static List<Score> GetLevelUserScore(int level)
    {
        List<Score> listscore = new List<Score>();
        var scores = ParseObject.GetQuery("FBUserScore")
            .Include("userid")
            .WhereEqualTo("userid", ParseUser.CurrentUser)
            .WhereEqualTo("level", level.ToString())
            .OrderByDescending("score")
            .Limit(10);

        var submitscore = scores.FindAsync().ContinueWith(t =>
        {
            var result = t.Result;
            Debug.Log(result.ToList().Count + " get level");
            foreach (var row in result)
            {
                Score sc = new Score();
                ParseUser user = row.Get<ParseUser>("userid");
                sc.playername = user.Username;
                sc.userid = user.ObjectId;
                sc.score = row.Get<int>("score");
                listscore.Add(sc);
            }
        });

        return listscore;
    }
    /// <summary>
    /// Rebuilds both caches from the current user's score rows, parsing the string level, stars and
    /// score. Add needs at most one row per level, which SaveScore keeps by updating an existing
    /// row instead of adding another.
    /// </summary>
    public static IEnumerator GetUserLevelStars()
    {
        var scores = ParseObject.GetQuery("FBUserScore")
            .WhereEqualTo("userid", ParseUser.CurrentUser).OrderBy("level");

        Task levelStarsTask = scores.FindAsync().ContinueWith(t =>
        {
            UserData.levelStars.Clear();
            UserData.levelScores.Clear();
            var result = t.Result;
            foreach (var row in result.ToList())
            {
                UserData.levelStars.Add(int.Parse(row["level"].ToString()), int.Parse(row["stars"].ToString()));
                UserData.levelScores.Add(int.Parse(row["level"].ToString()), int.Parse(row["score"].ToString()));
            }

        });
        while (!levelStarsTask.IsCompleted)
            yield return null;

        // After handing the data to UserUpdatedData, the leaderboard is refreshed only if the
        // MenuPlay panel is open.
        UserUpdatedData.Instance.GetLeveldataFromServer(UserData.levelStars, UserData.levelScores);
        if(GameObject.Find("CanvasGlobal").transform.Find("MenuPlay").gameObject.activeSelf)
        {
            LeadboardManager.Instance.ShowLeaderBoard();
        }
    }
    /// <summary>
    /// With no friends nothing is queried and resultsExists stays false; the matched rows are not
    /// used beyond setting the flag.
    /// </summary>
    public IEnumerator GetBestScoreFriends(int level)
    {
        resultsExists = false;
        if (Friends != null && Friends.Count > 0)
        {
            List<string> friendIds = new List<string>();
            foreach (Dictionary<string, object> dict in Friends)
            {
                friendIds.Add((string)dict["id"]);
            }
            if (friendIds.Any())
            {
                // The pattern matches the player and all friends as alternatives, e.g. ids 11, 22
                // and 33 give 11|22|33; the query anchors it, so only whole ids match.
                string regexp = AccessToken.CurrentAccessToken.UserId;
                for (int i = 0; i < friendIds.Count; i++)
                {
                    regexp += "|";
                    regexp += friendIds[i];
                }

                // fbID is the column SaveScore writes with the player's Facebook id.
                var queryFriends = ParseObject.GetQuery("FBUserScore")
                    .Include("userid")
                    .OrderByDescending("score")
                     .WhereMatches("fbID", "^(" + regexp + ")$", "")
                     .WhereEqualTo("level", level.ToString())
                     .Limit(5);
                // At most five top scores for the level across the player and friends are
                // looked up; resultsExists is set if any are found.
                Task task = queryFriends
                  .FindAsync().ContinueWith(t2 =>
                  {
                      var result = t2.Result;
                      foreach (var row in result)
                      {
                          resultsExists = true;
                      }
                  });
                while (!task.IsCompleted)
                    yield return null;
            }
        }
    }
    /// <summary>
    /// Loads the unlocked level of the player and of each friend from playerdata by fbid, then
    /// places an avatar for each row. Without friends it only enables map scrolling, hides the
    /// loader and marks first login done.
    /// </summary>
    public IEnumerator GetMapData()
    {
        resultsExists = false;
        Debug.Log(" Friends : " + (Friends != null ? Friends.Count : 0));
        if (Friends != null && Friends.Count > 0)
        {
            List<string> friendIds = new List<string>();
            List<FriendsOnMap> FriendsMapData = new List<FriendsOnMap>();
            foreach (Dictionary<string, object> dict in Friends)
            {
                friendIds.Add((string)dict["id"]);
            }
            if (friendIds.Any())
            {
                string regexp = AccessToken.CurrentAccessToken.UserId;
                for (int i = 0; i < friendIds.Count; i++)
                {
                    regexp += "|";
                    regexp += friendIds[i];
                }

                // Earlier avatars are removed before the query so a reload does not duplicate
                // them.
                foreach (AvatarManager avatarOnMap in friendsOnMapList)
                {
                    Destroy(avatarOnMap.gameObject);
                }
                friendsOnMapList.Clear();

                var queryFriends = ParseObject.GetQuery("playerdata")
                     .WhereMatches("fbid", "^(" + regexp + ")$", "");

                Task task = queryFriends
                  .FindAsync().ContinueWith(t2 =>
                  {
                      var result = t2.Result;
                      foreach (var row in result)
                      {
                          resultsExists = true;

                          FriendsOnMap friendData = new FriendsOnMap();
                          // UserLevels_ is stored as a string; a non-numeric value makes int.Parse
                          // throw inside the continuation.
                          friendData.level = int.Parse(row.Get<string>("UserLevels_"));
                          friendData.fbID = row.Get<string>("fbid");
                          FriendsMapData.Add(friendData);
                      }
                  });
                while (!task.IsCompleted)
                    yield return null;

                Debug.Log("FriendsMapData");

                if (task.IsCompleted)
                {
                    foreach (FriendsOnMap friendData in FriendsMapData)
                    {
                        LoadFriedsMapData(friendData.level, friendData.fbID);
                    }

                    if (Instance.loadingImage.activeSelf)
                    {
                        Instance.loadingImage.SetActive(false);
                    }
                    // Marks first login complete, so facebookInited skips parseLogin on later
                    // starts.
                    PlayerPrefs.SetInt("OnfirstLogin", 1);
                    MapCamera.scrollEnabled = true;
                }
            }
        }
        else
        {
            MapCamera.scrollEnabled = true;
            if (Instance.loadingImage.activeSelf)
            {
                Instance.loadingImage.SetActive(false);
            }
            PlayerPrefs.SetInt("OnfirstLogin", 1);
        }
    }
    /// <summary>
    /// Clones an avatar and picks its sprite: the player's own profile picture for their id,
    /// otherwise the picture of the friend with the same id in listfrinds. If no friend matches,
    /// the prefab's sprite stays.
    /// </summary>
    public void LoadFriedsMapData(int position, string fbUserId = "")
    {
        GameObject avatar = Instantiate(friendAvatar_);
        AvatarManager avatarManager = avatar.GetComponent<AvatarManager>();
        friendsOnMapList.Add(avatarManager);
        if (fbUserId == AccessToken.CurrentAccessToken.UserId)
        {
            avatarManager.icon.sprite = InitScript.profilePic;
        }
        else
        {
            foreach (FriendAvatar friendAvatar in FacebookManager.THIS.listfrinds)
            {
                if (fbUserId == friendAvatar.fId)
                {

                    avatarManager.icon.sprite = friendAvatar.image.sprite;
                }
            }
        }
        MapLevel mapLevel = LevelsMap._instance.GetLevel(position);
        // Level 0 and the player's own avatar go to the fixed point (1000, 0.8, 0); the others sit
        // 0.8 units above their level's map marker.
        if (position == 0 || fbUserId == AccessToken.CurrentAccessToken.UserId)
        {
            avatar.transform.position = new Vector3(1000f, 0.8f, 0f);
        }
        else
        {
            avatar.transform.position = mapLevel.transform.position + new Vector3(0f, 0.8f, 0f);
        }

        avatar.transform.SetParent(mapFriendsParent.transform);
    }

    /// <summary>
    /// Public entry for recording a level result; SaveScore does the work and does nothing beyond
    /// yielding when not logged in.
    /// </summary>
    public void SendUserLevelData(int level, int score, int stars)
    {
        StartCoroutine(SaveScore(level, score, stars));
    }
    /// <summary>
    /// Public entry for syncing one playerdata column, for example key "Gems_" with the count as a
    /// string.
    /// </summary>
    public void SendUserBoostData(string key, string value)
    {
        StartCoroutine(saveUserData(key, value));
    }
}
