namespace Ixrito.Data;

/// <summary>Boolean combinator for grouped conditions.</summary>
public enum LogicalOperator { And, Or }
