/*
 * Declares an internal class with no members or behavior.
 */
namespace FrameworkExtensions
{
    class DispatcherObjectExtensions
    {
    }
}
