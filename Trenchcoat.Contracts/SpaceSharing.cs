/*
 * Declares an enum with two named options for how a space is shared.
 */
namespace Trenchcoat.Contracts
{
    public enum SpaceSharing
    {
        DeviceOnly,
        Shared,
    }
}
