/*
 * Catalog contract for environments, apps created inside one environment, and versions published
 * from a string-keyed file dictionary with an optional creator and idempotency key. Promote names
 * an app with a source and a target environment id.
 */
using System.Collections.Generic;

namespace Ixrito.Markup.Storage;

// D-10: ambito definido por ENTORNO. Desarrollo/Staging/Sandbox/Produccion; el repositorio
// aplicativo (apps/versiones) publica versiones y las promueve entre entornos.
public enum EnvironmentType { Development = 0, Staging = 1, Sandbox = 2, Production = 3 }

public interface IAppCatalog
{
    EnvironmentRecord CreateEnvironment(string name, string? tenantId = null, EnvironmentType? type = null);
    EnvironmentRecord GetEnvironment(string environmentId);
    IReadOnlyList<EnvironmentRecord> ListEnvironments();

    AppRecord CreateApp(string name, string environmentId, string? owner = null);
    AppRecord GetApp(string appId);
    IReadOnlyList<AppRecord> ListApps(string environmentId);
    IReadOnlyList<AppRecord> ListApps();

    AppVersion Publish(string appId, IReadOnlyDictionary<string, string> files,
        string? createdBy = null, string? idempotencyKey = null);
    AppVersion GetVersion(string versionId);
    AppVersion GetPublishedVersion(string appId);
    IReadOnlyList<AppVersion> ListVersions(string appId);
    void SetCurrentVersion(string appId, string versionId);

    /// <summary>
    /// These overloads take an environment id, while the ones above take only the app id, so a
    /// caller gets or sets the current version either app-wide or for one environment.
    /// </summary>
    AppVersion GetPublishedVersion(string appId, string environmentId);
    void SetCurrentVersion(string appId, string environmentId, string versionId);
    void Promote(string appId, string fromEnvironmentId, string toEnvironmentId);
}
