/*
 * Declares an enum with two named options for where a connection is stored.
 */
namespace Trenchcoat.Contracts
{
    public enum ConnectionStorage
    {
        LocalOnly,
        WithSpace,
    }
}
