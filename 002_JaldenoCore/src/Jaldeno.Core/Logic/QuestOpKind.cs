namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Shape of a quest operation: one amount (optionally for one param), one amount for a set
    /// of params, or an amount per param.
    /// </summary>
    public enum QuestOpKind
    {
        Single,
        ForParams,
        PerParam
    }
}
