/*
 * Pairs a source index with a rotation delta as an immutable record.
 */
namespace Bpdf
{
    /// <summary>
    /// Records compare by value, so equal index and delta mean equal states.
    /// </summary>
    sealed record class PageState(int SourceIndex, int RotationDelta);
}
