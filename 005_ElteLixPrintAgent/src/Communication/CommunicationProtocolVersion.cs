/*
 * Protocol versions numbered from 1, so the default value 0 names neither.
 */
namespace ElteLix.PrintAgent.Communication
{
    public enum CommunicationProtocolVersion
    {
        V1 = 1,
        V2 = 2
    }
}
