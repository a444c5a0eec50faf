// The start: does the engine's part for the game's scene. It builds the scene's objects in code, sets the fields
// the Inspector would, calls Awake, runs frames, and turns typed commands into the calls the game's buttons make.
using Assets.Plugins.SmartLevelsMap.Scripts;
using Facebook.Unity;
using Parse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

// One scene is built for the whole run, and every command acts on it until restart rebuilds it.
var scene = new Scene();
string line;
while ((line = Console.ReadLine()) != null)
{
    // Blank lines are skipped, so Run always gets at least one word in words[0].
    if (line.Trim() != "")
    {
        Console.WriteLine("> " + line);
        Console.Write(scene.Run(line));
    }
}

public class Scene
{
    public SocialController Social;
    public GameObject LoadingImage, LoginMenu, MenuPlay, MapFriendsParent;

    public Scene()
    {
        Build();
    }

    // The scene as the editor would hold it, then Awake in Unity's order: the map and the managers first.
    void Build()
    {
        var canvas = new GameObject("CanvasGlobal");
        LoginMenu = new GameObject("LoginFBMenu");
        LoginMenu.transform.SetParent(canvas.transform);
        MenuPlay = new GameObject("MenuPlay");
        MenuPlay.transform.SetParent(canvas.transform);
        MenuPlay.SetActive(false);
        LoadingImage = new GameObject("LoadingImage");
        LoadingImage.SetActive(false);

        var map = new GameObject("LevelsMap").AddComponent<LevelsMap>();
        // Twenty levels, the same 1 to 20 that State reports. Odd numbers sit at x -1.5 and even
        // ones at 1.5, with y twice the number, so level 3 is at (-1.5, 6, 0) and level 4 at (1.5,
        // 8, 0).
        for (int number = 1; number <= 20; number++)
        {
            var level = new GameObject("Level" + number).AddComponent<MapLevel>();
            level.Number = number;
            level.transform.position = new Vector3(number % 2 == 0 ? 1.5f : -1.5f, 2f * number, 0f);
            level.transform.SetParent(map.transform);
            map.MapLevels.Add(level);
        }
        MapFriendsParent = new GameObject("mapFriendsParent");
        var avatarPrefab = new GameObject("FriendAvatar");
        // The prefab's AvatarManager points at an Image on the same object, so a copy made by
        // Instantiate gets its icon remapped to its own Image.
        avatarPrefab.AddComponent<AvatarManager>().icon = avatarPrefab.AddComponent<Image>();

        var init = new GameObject("InitScript").AddComponent<InitScript>();
        var userData = new GameObject("UserUpdatedData").AddComponent<UserUpdatedData>();
        var facebook = new GameObject("FacebookManager").AddComponent<FacebookManager>();
        var leaderboard = new GameObject("LeadboardManager").AddComponent<LeadboardManager>();
        Social = new GameObject("SocialController").AddComponent<SocialController>();
        Social.friendAvatar_ = avatarPrefab;
        Social.mapFriendsParent = MapFriendsParent;
        Social.loadingImage = LoadingImage;

        map.Awake();
        init.Awake();
        userData.Awake();
        facebook.Awake();
        leaderboard.Awake();
        Social.Awake();
        // Lets whatever Awake started, routines or backend requests, finish before the first
        // command is read.
        Settle();
    }

    // Runs frames, about 60 a second, until no routine runs and the backend has answered every request.
    public static void Settle()
    {
        // Twenty seconds of wall time bound the wait if a routine never ends or a request never
        // finishes.
        var limit = DateTime.Now.AddSeconds(20);
        for (int idleFrames = 0; idleFrames < 3 && DateTime.Now < limit;)
        {
            // Three idle frames in a row are needed and any busy frame resets the count, so frames
            // with 1, 0, 0, 2, 0, 0, 0 routines running stop after the last one.
            idleFrames = Engine.RunFrame() == 0 && ParseServer.Pending == 0 ? idleFrames + 1 : 0;
            Thread.Sleep(16);
        }
    }

    public string Run(string command)
    {
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing word throws IndexOutOfRangeException and a word that is not a number throws
        // FormatException, and neither is caught here.
        int Number(int index) => int.Parse(words[index]);
        List<Score> list = null;
        switch (words[0])
        {
            case "login":
                // Registers the account on the Facebook side and lets the next dialog sign it in:
                // login 7 Ann 8 9 makes account 7 named Ann with friends 8 and 9.
                FacebookServer.Accounts[words[1]] = new Account { FirstName = words[2], FriendIds = words.Skip(3).ToList() };
                FacebookServer.DialogSignsIn = words[1];
                Social.LoginToFacebook();
                break;
            case "cancel":
                // With no account chosen, the dialog answers as cancelled.
                FacebookServer.DialogSignsIn = null;
                Social.LoginToFacebook();
                break;
            case "logout": SocialController.FBLogout(); break;
            case "restart":
                // Clear drops every object and routine, but PlayerPrefs, the access token, the
                // Facebook accounts and the Parse rows are static and carry over into the rebuilt
                // scene.
                Engine.Clear();
                Build();
                break;
            // Arguments go in the order level, score, stars, so score 3 1200 2 sends level 3 with
            // score 1200 and two stars.
            case "score": Social.SendUserLevelData(Number(1), Number(2), Number(3)); break;
            case "boost": Social.SendUserBoostData(words[1], words[2]); break;
            case "play":
                PlayerPrefs.SetInt("OpenLevel", Number(1));
                MenuPlay.SetActive(true);
                break;
            case "stars": Social.StartCoroutine(SocialController.GetUserLevelStars()); break;
            case "top": list = SocialController.GetLevelScore(Number(1)); break;
            case "mine": list = SocialController.GetLevelUserScore(Number(1)); break;
            case "friends": Social.StartCoroutine(Social.GetBestScoreFriends(Number(1))); break;
            case "map": Social.StartCoroutine(Social.GetMapData()); break;
            // An unknown command returns only the usage text, with no frames run and no state.
            default: return "commands: login ID NAME [FRIEND_ID ...], cancel, logout, restart, score LEVEL SCORE STARS, boost KEY VALUE, play LEVEL, stars, top LEVEL, mine LEVEL, friends LEVEL, map\n";
        }
        // Frames run before the output is built, so the results of the routines and backend
        // requests started above are already in the state.
        Settle();
        var output = new StringBuilder();
        if (list != null)
            output.AppendLine("scores: " + string.Join(", ", list.Select(row => row.playername + " " + row.score)));
        if (words[0] == "friends")
            output.AppendLine("resultsExists: " + SocialController.resultsExists);
        return output + State();
    }

    // What the player would see.
    public string State()
    {
        var state = new StringBuilder();
        state.AppendLine("facebook: " + (AccessToken.CurrentAccessToken?.UserId ?? "none"));
        state.AppendLine($"loading image: {(LoadingImage.activeSelf ? "on" : "off")}, login menu: {(LoginMenu.activeSelf ? "on" : "off")}");
        state.AppendLine("boosters: " + string.Join(", ", Enum.GetValues<BoostType>().Select(boost => boost + " " + PlayerPrefs.GetInt("" + boost)))
            + $"; gems {InitScript.Gems}, lives {InitScript.lifes}, tickets {InitScript.Tickets}, unlocked level {PlayerPrefs.GetInt("CurrentUnlockedLevel")}");
        for (int level = 1; level <= 20; level++)
            if (PlayerPrefs.HasKey("Level" + level + "Stars"))
                state.AppendLine($"level {level}: {PlayerPrefs.GetInt("Level" + level + "Stars")} stars, score {PlayerPrefs.GetInt("Level" + level + "Score")}");
        for (int index = 0; index < MapFriendsParent.transform.childCount; index++)
        {
            var avatar = MapFriendsParent.transform.GetChild(index);
            // The picture is shown by its texture's name, which FB.API sets to the requested id;
            // an avatar whose sprite is unset shows without picture.
            state.AppendLine($"avatar {avatar.gameObject.GetComponent<AvatarManager>().icon.sprite?.texture.name ?? "without picture"} at {avatar.position}");
        }
        state.AppendLine("leaderboard: " + string.Join(", ", LeadboardManager.Instance.scores.Select(row => row.playername + " " + row.score)));
        return state.ToString();
    }
}
