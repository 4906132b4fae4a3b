/*
 * Immutable record holding one environment's identity, type, creation time, data tier and URL
 * details.
 */
using System;

namespace Ixrito.Administration.Application;

public sealed record AdminEnvironment(
    string Id,
    string Name,
    EnvironmentType Type,
    DateTime CreatedAt,
    string DataTier,
    string Url,
    bool UrlIsDefault,
    string UrlReason);
