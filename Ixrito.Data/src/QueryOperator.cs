namespace Ixrito.Data;

/// <summary>Comparison operator of a leaf condition.</summary>
public enum QueryOperator
{
    Equal,
    NotEqual,
    Contains,
    BeginsWith,
    EndsWith,
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    /// <summary>
    /// In reads the condition's value list; every other operator reads its single value text.
    /// </summary>
    In,
    Null,
    NotNull,
}
