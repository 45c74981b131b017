/*
 * Presence and stream-availability status values stored as uint, where codes 1 to 13 run without
 * gaps and Undefined is 255.
 */
namespace Client.Network
{
    public enum StatusCodes : uint
    {
        Online = 1,
        Idle = 2,
        Invisible = 3,
        Offline = 4,
        NoStreamsAvailable = 5,
        VideoAvailable = 6,
        AudioAvailable = 7,
        AudioVideoAvailable = 8,
        VideoAvailableAndOn =9,
        AudioAvailableAndOn = 10,
        AudioVideoAvailableAndAudioOn = 11,
        AudioVideoAvailableAndVideoOn = 12,
        AudioVideoAvailableAndBothOn = 13,
        Undefined = 0xFF
    }
}
