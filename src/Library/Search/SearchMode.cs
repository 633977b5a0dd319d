namespace FennoNo.SmartJobManager.Library.Search
{
    /// <summary>
    /// How the search text is matched: written as "~" (contains) or "^" (starts with) in the
    /// projects query.
    /// </summary>
    public enum SearchMode
    {
        Contains,
        StartsWith
    }

    /// <summary>
    /// Which property of the searched objects the text is matched against.
    /// </summary>
    public enum SearchProperty
    {
        Code,
        Name,
        CodeOrName
    }
}
