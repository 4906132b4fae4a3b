namespace Ixrito.Administration.Application;

public enum EnvironmentType
{
    Dev,
    Stg,
    Uat,
    Prod,
    /// <summary>
    /// Unknown covers types outside the four named ones.
    /// </summary>
    Unknown
}
