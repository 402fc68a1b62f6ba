/*
 * Job sheet choices numbered 0 to 5, with None as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum JobSheetsKeyword_Name
    {
        None = 0,
        Standard = 1,
        FirstPrintStreamPage = 2,
        JobBothSheet = 3,
        JobEndSheet = 4,
        JobStartSheet = 5
    }
}
