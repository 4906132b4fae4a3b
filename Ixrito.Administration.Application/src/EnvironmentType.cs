namespace Ixrito.Administration.Application;

public enum EnvironmentType
{
    Dev,
    Stg,
    Uat,
    Sandbox,
    Prod,
    /// <summary>
    /// Unknown covers types outside the named ones.
    /// </summary>
    Unknown,

    // The platform's names for the same types.
    Development = Dev,
    Staging = Stg,
    Production = Prod
}
