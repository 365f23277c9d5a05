namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Which "family" an ACC issue's status belongs to.
    /// </summary>
    public enum AccIssueStatusFamily
    {
        /// <summary>
        /// Unknown is first, so default(AccIssueStatusFamily) and unset fields read as Unknown.
        /// </summary>
        Unknown,
        Active,
        Reviewed,
        Resolved,
    }
}
