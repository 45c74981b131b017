/*
 * Lists the four outcomes a history seek can report.
 */
using Client.Network;
using Client.Tools;

namespace Client.History
{
    public enum SeekResult
    {
        Success, Late, NotYet, Failed
    }
}
