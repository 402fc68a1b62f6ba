/*
 * Names the kinds of packet the service distinguishes, with None first.
 */
namespace ElteLix.SecurePullPrint.Service
{
    internal enum PacketType
    {
        None,
        DocStartMessage,
        DocEndMessage,
        WritePortMessage,
        ReplyMessage,
    }
}
