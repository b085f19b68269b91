/*
 * Marks whether a firmware source is local or reached over a network.
 */
namespace MideVioronics.TinyCLR.Config
{
    public enum FirmwareSourceType
    {
        Local,
        Network
    }
}
