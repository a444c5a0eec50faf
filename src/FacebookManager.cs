/*
 * Fetches the signed-in player's Facebook friends and pictures through Graph API callbacks.
 * GetFriendsPicture asks for /me/friends; on an error it only logs, keeping the previous avatars.
 * Otherwise it hands the raw friend list to SocialController.Instance, destroys the old
 * FriendAvatar objects and makes one per friend, each with its own picture request.
 * GetUserDataOnMap puts the player's own picture into InitScript.profilePic, and ToSprite turns a
 * picture into a whole-texture, centre-pivot sprite, or null when none came.
 */
using Facebook.MiniJSON;
using Facebook.Unity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FacebookManager : MonoBehaviour
{
    public static FacebookManager THIS;
    public List<FriendAvatar> listfrinds = new List<FriendAvatar>();

    public void Awake()
    {
        THIS = this;
    }

    // Hands the friends to SocialController and loads each friend's picture.
    public void GetFriendsPicture()
    {
        FB.API("/me/friends", HttpMethod.GET, result =>
        {
            if (!string.IsNullOrEmpty(result.Error))
            {
                Debug.Log(result.Error);
                return;
            }
            // The casts expect a JSON object whose data array holds objects, each with a string
            // id; anything else throws inside the callback.
            var friends = (List<object>)((Dictionary<string, object>)Json.Deserialize(result.RawResult))["data"];
            SocialController.Instance.Friends = friends;
            foreach (FriendAvatar old in listfrinds)
            {
                Destroy(old.gameObject);
            }
            listfrinds.Clear();
            foreach (Dictionary<string, object> friend in friends)
            {
                FriendAvatar avatar = new GameObject("Friend " + friend["id"]).AddComponent<FriendAvatar>();
                avatar.fId = (string)friend["id"];
                avatar.image = avatar.gameObject.AddComponent<Image>();
                listfrinds.Add(avatar);
                FB.API("/" + avatar.fId + "/picture?type=square", HttpMethod.GET, picture => avatar.image.sprite = ToSprite(picture));
            }
        });
    }

    public void GetUserDataOnMap()
    {
        FB.API("/me/picture?type=square", HttpMethod.GET, picture => InitScript.profilePic = ToSprite(picture));
    }

    static Sprite ToSprite(IGraphResult picture)
    {
        if (picture.Texture == null)
        {
            return null;
        }
        return Sprite.Create(picture.Texture, new Rect(0, 0, picture.Texture.width, picture.Texture.height), new Vector2(0.5f, 0.5f));
    }
}
