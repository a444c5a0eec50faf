/*
 * Copies the player's cloud data into local state. GetBoosterdataFromServer writes the eight
 * boosters into PlayerPrefs under their enum names, then gems, lives, tickets and the unlocked
 * level; an empty dictionary changes nothing. GetLeveldataFromServer stores each level's stars and
 * score and sets maxlevelsUpdated, which UpdateDataOnFbLogin clears for a new sign-in.
 */
using System.Collections.Generic;
using UnityEngine;

public class UserUpdatedData : MonoBehaviour
{
    public static UserUpdatedData Instance;
    public static bool maxlevelsUpdated;

    public void Awake()
    {
        Instance = this;
    }

    // A new sign-in reads its level stars from the cloud again.
    public void UpdateDataOnFbLogin()
    {
        maxlevelsUpdated = false;
    }

    public void GetBoosterdataFromServer(Dictionary<string, string> boosters)
    {
        if (boosters.Count == 0)
        {
            return;
        }
        for (var boost = BoostType.Bomb; boost <= BoostType.Random_color; boost++)
        {
            // Boost_1 fills ExtraMoves. A missing key or a value that is not a number throws, and
            // the boosters already written stay in place.
            PlayerPrefs.SetInt("" + boost, int.Parse(boosters["Boost_" + (int)boost]));
        }
        InitScript.Gems = int.Parse(boosters["Gems_"]);
        InitScript.lifes = int.Parse(boosters["Lifes_"]);
        InitScript.Tickets = int.Parse(boosters["Tickets_"]);
        PlayerPrefs.SetInt("CurrentUnlockedLevel", int.Parse(boosters["UserLevels_"]));
    }

    public void GetLeveldataFromServer(Dictionary<int, int> stars, Dictionary<int, int> scores)
    {
        foreach (var level in stars)
        {
            PlayerPrefs.SetInt("Level" + level.Key + "Stars", level.Value);
        }
        foreach (var level in scores)
        {
            PlayerPrefs.SetInt("Level" + level.Key + "Score", level.Value);
        }
        maxlevelsUpdated = true;
    }
}
