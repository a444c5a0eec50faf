using Facebook.Unity;
using Parse;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// One class, so the tests run one after another: they share the stand-ins' in-memory state.
public class JobTests
{
    // A scene on a device that nobody has signed in on; each test uses its own accounts and levels.
    static Scene NewScene()
    {
        FB.LogOut();
        ParseUser.LogOutAsync();
        PlayerPrefs.DeleteAll();
        Engine.Clear();
        return new Scene();
    }

    static List<ParseObject> Rows(string className, string key, object value) =>
        ParseObject.GetQuery(className).WhereEqualTo(key, value).FindAsync().Result.ToList();

    [Fact]
    public void SignInSavesTheProfileAndOnePlayerdataRow()
    {
        var scene = NewScene();
        scene.Run("login 101 Ann 102");
        scene.Run("login 101 Ann 102");

        Assert.Equal("101", AccessToken.CurrentAccessToken.UserId);
        Assert.False(scene.LoginMenu.activeSelf);
        Assert.False(scene.LoadingImage.activeSelf);
        var user = Rows("_User", "facebookId", "101").Single();
        Assert.Equal("Ann", user["displayname"]);
        Assert.Equal("Ann", ((Dictionary<string, string>)user["profile"])["name"]);
        var row = Rows("playerdata", "fbid", "101").Single();
        Assert.Equal(user.ObjectId, row.Get<ParseUser>("userid").ObjectId);
        Assert.Equal("5", row["Lifes_"]);
    }
}
