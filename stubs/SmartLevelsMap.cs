// Stand-in for the levels-map plugin: the map with its levels, their saved progress, and the map camera's scroll flag.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Plugins.SmartLevelsMap.Scripts
{
    public class MapLevel : MonoBehaviour
    {
        public int Number;
    }

    public class LevelsMap : MonoBehaviour
    {
        public static LevelsMap _instance;
        public List<MapLevel> MapLevels = new List<MapLevel>();

        public void Awake() => _instance = this;

        public MapLevel GetLevel(int number) => MapLevels.FirstOrDefault(level => level.Number == number);

        // Removes every level's saved stars and score and the unlocked level, as on a new device.
        public static void ClearAllProgress()
        {
            foreach (var level in _instance.MapLevels)
            {
                PlayerPrefs.DeleteKey("Level" + level.Number + "Stars");
                PlayerPrefs.DeleteKey("Level" + level.Number + "Score");
            }
            PlayerPrefs.DeleteKey("CurrentUnlockedLevel");
        }
    }

    public class MapCamera : MonoBehaviour
    {
        public static bool scrollEnabled;
    }
}
