/*
 * Drives a game scene through text commands such as login, score, boost, stars, restart and
 * logout, then checks the results. The checks look at the Facebook token, the Parse rows read
 * through Rows, PlayerPrefs, and static state on SocialController, UserData and the map. Every
 * test starts from NewScene. Lists that fill in after a call returns are read through Filled.
 */
using Assets.Plugins.SmartLevelsMap.Scripts;
using Facebook.Unity;
using Parse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// One class, so the tests run one after another: they share the stand-ins' in-memory state.
// Each test uses its own accounts (ids of three digits, so no id holds another) and its own levels.
public class SocialControllerTests
{
    // The game started on a device that nobody has signed in on.
    static Scene NewScene()
    {
        // Signs out of Facebook and Parse and wipes PlayerPrefs before the scene is built, so no
        // token, user or saved count carries over from an earlier test.
        FB.LogOut();
        ParseUser.LogOutAsync();
        PlayerPrefs.DeleteAll();
        Engine.Clear();
        return new Scene();
    }

    /// <summary>
    /// Blocks on the query result and returns a list, empty when nothing matches, so tests can
    /// assert Single or Empty on it.
    /// </summary>
    static List<ParseObject> Rows(string className, string key, object value) =>
        ParseObject.GetQuery(className).WhereEqualTo(key, value).FindAsync().Result.ToList();

    // Waits for a list that the backend fills after the call has returned.
    static List<Score> Filled(List<Score> list, int count)
    {
        // Checks every 10 ms for up to five seconds. When time runs out it returns the list even
        // if it is still short, so the assertion that follows fails instead of the test hanging.
        for (var limit = DateTime.Now.AddSeconds(5); list.Count < count && DateTime.Now < limit;) Thread.Sleep(10);
        return list;
    }

    [Fact]
    public void SignInSavesTheProfileAndOnePlayerdataRow()
    {
        var scene = NewScene();
        scene.Run("login 101 Ann 102");
        // Signing in twice with the same account must still leave exactly one _User row and one
        // playerdata row; the Single calls below fail on duplicates.
        scene.Run("login 101 Ann 102");

        Assert.Equal("101", AccessToken.CurrentAccessToken.UserId);
        Assert.False(scene.LoginMenu.activeSelf);
        Assert.False(scene.LoadingImage.activeSelf);
        var user = Rows("_User", "facebookId", "101").Single();
        Assert.Equal("Ann", user["displayname"]);
        Assert.Equal("Ann", ((Dictionary<string, string>)user["profile"])["name"]);
        var row = Rows("playerdata", "fbid", "101").Single();
        Assert.Equal(user.ObjectId, row.Get<ParseUser>("userid").ObjectId);
        // The cloud row stores counts as strings, so this compares with "5", not 5.
        Assert.Equal("5", row["Lifes_"]);
    }

    [Fact]
    public void ACancelledDialogSignsNobodyIn()
    {
        var scene = NewScene();
        // The account exists on the Facebook side, but because the dialog is cancelled no _User
        // row may be made for it.
        FacebookServer.Accounts["201"] = new Account { FirstName = "Bea" };
        scene.Run("cancel");

        Assert.False(FB.IsLoggedIn);
        Assert.Null(ParseUser.CurrentUser);
        Assert.False(scene.LoadingImage.activeSelf);
        Assert.Empty(Rows("_User", "facebookId", "201"));
    }

    [Fact]
    public void ResumeReadsTheCloudAgainAndSignsInAgainUntilTheMapWasRead()
    {
        var scene = NewScene();
        scene.Run("login 301 Cid");
        FacebookServer.Accounts["301"].FirstName = "Cyd";
        // While OnfirstLogin keeps the value the first sign-in left, a restart does not fetch the
        // profile again, so the renamed account still shows as Cid.
        scene.Run("restart");
        Assert.Equal("Cid", Rows("_User", "facebookId", "301").Single()["displayname"]);

        PlayerPrefs.SetInt("OnfirstLogin", 0);
        // Setting the flag back to 0 makes the restart sign in again, which writes the new name
        // and sets the flag to 1.
        scene.Run("restart");
        Assert.Equal("Cyd", Rows("_User", "facebookId", "301").Single()["displayname"]);
        Assert.Equal(1, PlayerPrefs.GetInt("OnfirstLogin"));
    }

    [Fact]
    public void AnotherAccountOnTheDeviceStartsFromANewPlayersProgress()
    {
        var scene = NewScene();
        scene.Run("login 311 Dan");
        scene.Run("score 3 500 2");
        scene.Run("stars");
        scene.Run("boost Boost_0 4");
        scene.Run("restart");
        // The Boost_0 column comes back as the local Bomb count.
        Assert.Equal(4, PlayerPrefs.GetInt("Bomb"));
        scene.Run("logout");
        scene.Run("login 312 Eve");

        // None of Dan's stars or bombs may reach Eve, and her new row starts at "0".
        Assert.False(PlayerPrefs.HasKey("Level3Stars"));
        Assert.Equal(0, PlayerPrefs.GetInt("Bomb"));
        Assert.Equal("0", Rows("playerdata", "fbid", "312").Single()["Boost_0"]);
    }

    [Fact]
    public void NothingIsStoredSignedOut()
    {
        var scene = NewScene();
        scene.Run("login 401 Fay");
        scene.Run("logout");
        // While signed out, neither the score nor the boost may reach the cloud.
        scene.Run("score 14 100 1");
        scene.Run("boost Gems_ 99");

        Assert.Null(AccessToken.CurrentAccessToken);
        Assert.Null(ParseUser.CurrentUser);
        Assert.Empty(Rows("FBUserScore", "fbID", "401"));
        Assert.Equal("0", Rows("playerdata", "fbid", "401").Single()["Gems_"]);
    }

    [Fact]
    public void ALevelResultKeepsTheBestScoreOnly()
    {
        var scene = NewScene();
        scene.Run("login 501 Gus");
        scene.Run("score 5 100 1");
        // Traced: 100/1 is saved, 100/3 does not beat 100, and 90/3 is lower, so 100/1 stays. Then
        // 200/2 replaces both values, because the stars follow the best score.
        scene.Run("score 5 100 3");
        scene.Run("score 5 90 3");
        var row = Rows("FBUserScore", "fbID", "501").Single();
        Assert.Equal((100, 1), (row.Get<int>("score"), row.Get<int>("stars")));

        scene.Run("score 5 200 2");
        row = Rows("FBUserScore", "fbID", "501").Single();
        Assert.Equal((200, 2), (row.Get<int>("score"), row.Get<int>("stars")));
    }

    [Fact]
    public void ACountIsSavedAndComesBackOnRestart()
    {
        var scene = NewScene();
        scene.Run("login 601 Hal");
        scene.Run("boost Boost_3 5");
        Assert.Equal("5", Rows("playerdata", "fbid", "601").Single()["Boost_3"]);

        scene.Run("restart");
        // Boost_3 is read back into the PlayerPrefs key named after BoostType.Hand.
        Assert.Equal(5, PlayerPrefs.GetInt("" + BoostType.Hand));
    }

    [Fact]
    public void LevelStarsFromTheCloudRefreshTheOpenLeaderboard()
    {
        var scene = NewScene();
        scene.Run("login 701 Ida");
        scene.Run("score 7 300 2");
        // With level 7 open, the stars command fills UserData and PlayerPrefs, and the leaderboard
        // list fills asynchronously.
        scene.Run("play 7");
        scene.Run("stars");

        Assert.Equal(2, UserData.levelStars[7]);
        Assert.Equal(300, UserData.levelScores[7]);
        Assert.Equal((2, 300), (PlayerPrefs.GetInt("Level7Stars"), PlayerPrefs.GetInt("Level7Score")));
        Assert.Equal(300, Filled(LeadboardManager.Instance.scores, 1).Single().score);
    }

    [Fact]
    public void BoostersFromTheCloudReplaceTheLocalOnesAndNoRowKeepsThem()
    {
        var scene = NewScene();
        PlayerPrefs.SetInt("Bomb", 6);
        scene.Run("login 801 Jo");
        // With no cloud row yet, the local 6 bombs are kept and uploaded as Boost_0.
        Assert.Equal(6, PlayerPrefs.GetInt("Bomb"));
        Assert.Equal("6", Rows("playerdata", "fbid", "801").Single()["Boost_0"]);

        scene.Run("boost Tickets_ 3");
        scene.Run("logout");
        PlayerPrefs.SetInt("Bomb", 1);
        // Now a row exists, so the cloud value 6 overrides the local 1, and the 3 tickets come
        // back too.
        scene.Run("login 801 Jo");
        Assert.Equal((6, 3), (PlayerPrefs.GetInt("Bomb"), InitScript.Tickets));
    }

    [Fact]
    public void TopScoresOfALevelHighestFirst()
    {
        var scene = NewScene();
        scene.Run("login 901 Kim");
        scene.Run("score 9 300 1");
        var kim = ParseUser.CurrentUser.Username;
        scene.Run("logout");
        scene.Run("login 902 Lou");
        scene.Run("score 9 700 3");

        // Both lists fill after the calls return. Top scores come highest first, while
        // GetLevelUserScore holds only the signed-in player's score.
        var top = Filled(SocialController.GetLevelScore(9), 2);
        Assert.Equal(new[] { (ParseUser.CurrentUser.Username, 700), (kim, 300) }, top.Select(s => (s.playername, s.score)));
        Assert.Equal(700, Filled(SocialController.GetLevelUserScore(9), 1).Single().score);
    }

    [Fact]
    public void BestScoresAmongFriendsExistOnlyWhereOneHasPlayed()
    {
        var scene = NewScene();
        scene.Run("login 111 Max");
        scene.Run("score 10 50 1");
        scene.Run("logout");
        // Ids after the name are the player's friends.
        scene.Run("login 112 Ned 111");

        scene.Run("friends 10");
        Assert.True(SocialController.resultsExists);
        scene.Run("friends 11");
        // Nobody among Ned and his friend has played level 11.
        Assert.False(SocialController.resultsExists);
    }

    [Fact]
    public void FriendsStandOnTheirLevelsAndReloadingReplacesThem()
    {
        var scene = NewScene();
        scene.Run("login 121 Ola");
        // UserLevels_ 4 puts Ola on level 4.
        scene.Run("boost UserLevels_ 4");
        scene.Run("logout");
        scene.Run("login 122 Pam");
        scene.Run("logout");
        scene.Run("login 123 Quin 121 122");
        scene.Run("map");

        // Avatars are keyed by their icon texture name, which is the Facebook id.
        var avatars = Enumerable.Range(0, scene.MapFriendsParent.transform.childCount)
            .Select(i => scene.MapFriendsParent.transform.GetChild(i))
            .ToDictionary(a => a.gameObject.GetComponent<AvatarManager>().icon.sprite.texture.name, a => (a.position.x, a.position.y));
        var level4 = LevelsMap._instance.GetLevel(4).transform.position;
        // A friend with levels stands 0.8 above that level's position.
        Assert.Equal((level4.x, level4.y + 0.8f), avatars["121"]);
        Assert.Equal(1000f, avatars["122"].x);
        Assert.Equal(1000f, avatars["123"].x);
        // One avatar per account, with none placed twice.
        Assert.Equal(3, avatars.Count);
        Assert.True(MapCamera.scrollEnabled);
        Assert.False(scene.LoadingImage.activeSelf);
    }
}
