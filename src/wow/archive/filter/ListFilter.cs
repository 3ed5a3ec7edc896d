namespace wow.archive.filter
{
    /// <summary>
    /// Decides which archive file names a listing keeps.
    /// </summary>
    public abstract class ListFilter
    {
        public abstract bool Match(string name, string pattern);
    }
}
