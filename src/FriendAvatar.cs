/*
 * Pairs one friend's Facebook id with the Image showing their picture.
 */
using UnityEngine;
using UnityEngine.UI;

public class FriendAvatar : MonoBehaviour
{
    public string fId;
    public Image image;
}
