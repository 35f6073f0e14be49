/*
 * Declares the language options and the input binding slots; each of seven actions has a primary
 * and a secondary slot, numbered 0 to 13 in pairs.
 */
namespace Game.Systems
{
    public enum GameLanguage
    {
        Japanese = 0,
        English = 1,
        ChineseSimplified = 2
    }
    public enum GameInputBinding
    {
        MoveUpPrimary = 0,
        MoveUpSecondary = 1,
        MoveDownPrimary = 2,
        MoveDownSecondary = 3,
        MoveLeftPrimary = 4,
        MoveLeftSecondary = 5,
        MoveRightPrimary = 6,
        MoveRightSecondary = 7,
        AttackPrimary = 8,
        AttackSecondary = 9,
        FocusPrimary = 10,
        FocusSecondary = 11,
        BombPrimary = 12,
        BombSecondary = 13
    }
}
