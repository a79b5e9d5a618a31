/*
 * Declares an empty server-side class with only a parameterless constructor.
 */
namespace WKRace.Server;

sealed class SoloRun
{
    public SoloRun() { }
}
