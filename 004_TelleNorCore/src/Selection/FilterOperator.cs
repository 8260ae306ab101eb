namespace TelleNor.Core.Filters
{
    /// <summary>Operator of one filter rule, one for each stored name in TypeFilter.Operators.</summary>
    public enum FilterOperator
    {
        Contains,
        NotContains,
        Equals,
        NotEquals,
        Empty,
        NotEmpty,
        GreaterThan,
        GreaterOrEqual,
        LessThan,
        LessOrEqual,
        BeginsWith,
        NotBeginsWith,
        EndsWith,
        NotEndsWith,
    }
}
