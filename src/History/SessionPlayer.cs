/*
 * Declares an empty class that holds no state or behaviour.
 */
namespace Client.History
{
    class SessionPlayer
    {
    }
}
