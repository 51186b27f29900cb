namespace Quaretix.InShop.DataExchange
{
    /// <summary>
    /// Where a record stands in the temporary file of a large exchange file, and its text while it is loaded.
    /// </summary>
    internal class FilePosition
    {
        public long StartIndex { get; set; }
        public long FinishIndex { get; set; }
        public string Source { get; set; }
    }
}
