/*
 * Three severity levels, with underlying values rising from Info to Error.
 */
namespace Rentador.Rando.Data
{
    public enum IssueSeverity { Info, Warning, Error }
}
