/*
 * Lists the colour themes the player can use, including two seasonal ones.
 */
namespace BraviVio.Core.Config {
    public enum ThemeKind{
        Mystic,
        Dark,
        Light,
        Christmas,
        Halloween
    }
}
