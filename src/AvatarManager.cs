using UnityEngine;
using UnityEngine.UI;

// The friend avatar on the map.
public class AvatarManager : MonoBehaviour
{
    public Image icon;
}
