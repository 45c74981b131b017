/*
 * Stream kinds, with 255 set apart for an undefined kind.
 */
namespace Client.Network
{
    public enum StreamTypes
    {
        Video = 1,
        Audio = 2,
        Undefined = 0xFF
    }
}
