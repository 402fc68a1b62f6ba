/*
 * Multiple-document handling choices numbered 0 to 3, with SingleDocument as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum MultipleDocumentHandlingKeyword
    {
        SingleDocument = 0,
        SeparateDocumentsUncollatedCopies = 1,
        SeparateDocumentsCollatedCopies = 2,
        SingleDocumentNewSheet = 3,
    }
}
