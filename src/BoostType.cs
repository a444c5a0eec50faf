// The boosters, stored locally under their names and in the cloud as Boost_0 to Boost_7.
public enum BoostType
{
    Bomb,
    ExtraMoves,
    ExtraTime,
    Hand,
    Colorful_bomb,
    Packages,
    Stripes,
    Random_color
}
