/*
 * Job hold-until choices numbered 0 to 7, with NoHold as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum JobHoldUntilKeyword_Name
    {
        NoHold = 0,
        Indefinite = 1,
        DayTime = 2,
        Evening = 3,
        Night = 4,
        Weekend = 5,
        SecondShift = 6,
        ThirdShift = 7,
    }
}
