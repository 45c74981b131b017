/*
 * Declares enums for chat action results, stream connection states and client roles, plus a
 * notification delegate that takes an untyped parameter.
 */
using System.Windows;
using System.IO;

namespace Client.Network
{
    #region Enums
    enum ActionResults
    {
        ContactAlreadyInChat = 1, ChatCreated, ChatAdded, ChatDoesNotExists, ChatExit, Undefined = 255
    }

    public enum OggStreamNetworkConnectionStates
    {
        Disconnected, Connecting, Established
    }

    public enum ClientType { Initialize = 1, StreamProvider, StreamReader, Undefined = 255 }
    #endregion

    public delegate void OnNetworkNotify(object param);
}
