/*
 * Declares an enum with two named kinds of contact: personal and professional.
 */
namespace Trenchcoat.Contracts
{
    public enum ContactKind
    {
        Personal,
        Professional
    }
}
