/*
 * Defines the choice sets for settings: item mode, tweak mode, weapon choice and playable
 * character.
 */
namespace Rentador.Rando
{
    public enum ItemMode
    {
        Shuffle,
        Custom,
    }

    public enum TweakMode
    {
        Always,
        ItemsOnly,
        DoorsOnly,

    }

    public enum WeaponChoice
    {
        None,
        Random,
        Sidearm,
        Primary,
        Powerful,
    }

    public enum Character
    {
        Claire,
        Chris,
    }
}
