/*
 * Defines the three anti-aliasing mode names; Normalise maps any other string, null or differently
 * cased, to Off.
 */
namespace Playthru;

public static class AntiAliasingModes
{
    public const string Off = "Off";
    public const string Edge = "Edge";
    public const string Smaa = "SMAA";

    public static string Normalise(string mode) => mode switch
    {
        Edge => Edge,
        Smaa => Smaa,
        _ => Off,
    };

    public static bool IsActive(string mode) => Normalise(mode) != Off;
}
