/*
 * Internal class with no members.
 */
namespace ROLPAGOS360
{
    internal class AppData
    {
    }
}
