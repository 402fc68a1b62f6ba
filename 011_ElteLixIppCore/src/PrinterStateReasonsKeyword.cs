/*
 * Reasons a printer is in its current state, numbered in sequence from 0 to 35.
 */
namespace ElteLix.IppCore
{
    public enum PrinterStateReasonsKeyword
    {
        /// <summary>
        /// The three underscore members take 0 to 2, so default(PrinterStateReasonsKeyword) is
        /// _Report rather than None.
        /// </summary>
        _Report = 0,
        _Warning = 1,
        _Error = 2,
        Other = 3,
        /// <summary>
        /// None is 4, not 0, so a value that was never set does not read as None; code must compare
        /// with None explicitly.
        /// </summary>
        None = 4,
        MediaNeeded = 5,
        MediaJam = 6,
        MovingToPaused = 7,
        Paused = 8,
        ShutDown = 9,
        ConnectingToDevice = 10,
        TimedOut = 11,
        Stopping = 12,
        StoppedPartly = 13,
        TonerLow = 14,
        TonerEmpty = 15,
        SpoolAreaFull = 16,
        CoverOpen = 17,
        InterlockOpen = 18,
        DoorOpen = 19,
        InputTrayMissing = 20,
        MediaLow = 21,
        MediaEmpty = 22,
        OutputTrayMissing = 23,
        OutputAreaAlmostFull = 24,
        OutputAreaFull = 25,
        MarkerSupplyLow = 26,
        MarkerSupplyEmpty = 27,
        MarkerWasteAlmostFull = 28,
        MarkerWasteFull = 29,
        FuserOverTemp = 30,
        FuserUnderTemp = 31,
        OpcNearEol = 32,
        OpcLifeOver = 33,
        DeveloperLow = 34,
        InterpreterResourceUnavailable = 35,
    }
}
