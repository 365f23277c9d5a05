namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class PinStatusColor
    {
        /// <summary>
        /// Resolve the pin's status to its brush resource key by ACC status
        /// family; unknown values fall back to neutral.
        /// </summary>
        static public string BrushResourceForStatus(string status)
        {
            // Draft or empty maps to Unknown and so gets the neutral brush. An unrecognized code
            // is Reviewed and gets the review brush.
            switch (AccIssueStatusPolicy.FamilyForCode(status))
            {
                case AccIssueStatusFamily.Active:   return "Status.Open.Border";
                case AccIssueStatusFamily.Reviewed: return "Status.Review.Border";
                case AccIssueStatusFamily.Resolved: return "Status.Closed.Border";
                default:                            return "Border.Normal";
            }
        }
    }
}
