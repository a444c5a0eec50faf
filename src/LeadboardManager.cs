using System.Collections.Generic;
using UnityEngine;

public class LeadboardManager : MonoBehaviour
{
    public static LeadboardManager Instance;
    public List<Score> scores = new List<Score>();

    public void Awake()
    {
        Instance = this;
    }

    // Shows the top scores of the level the play menu is open for.
    public void ShowLeaderBoard()
    {
        scores = SocialController.GetLevelScore(PlayerPrefs.GetInt("OpenLevel"));
    }
}
