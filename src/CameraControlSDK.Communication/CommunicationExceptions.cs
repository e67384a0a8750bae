/*
 * Declares an internal class with no members in the communication namespace.
 */
namespace ValleZa.Communication
{
    class CommunicationExceptions
    {
    }
}
