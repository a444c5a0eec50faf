using UnityEngine;

public class InitScript : MonoBehaviour
{
    public static InitScript Instance;
    public static int Gems;
    public static int lifes = 5;
    public static int Tickets;
    public static Sprite profilePic;

    public void Awake()
    {
        Instance = this;
    }

    // Back to a new player's values: no gems, tickets or boosters, full lives.
    public void DataReset()
    {
        Gems = 0;
        lifes = 5;
        Tickets = 0;
        for (var boost = BoostType.Bomb; boost <= BoostType.Random_color; boost++)
        {
            PlayerPrefs.SetInt("" + boost, 0);
        }
    }
}
