using LanvaRel.Patching;

namespace ValroTor.Infrastructure;

/// <summary>
/// Yeni launcher yardımcı sürecine parametrelerle aktarılan doğrulanmış plan.
/// </summary>
internal sealed class LauncherUpdateHelperRequest
{
    /// <summary>
    /// Carries the prepared update plan together with the id of the launcher process that started
    /// the helper.
    /// </summary>
    public required LauncherUpdatePreparation Preparation { get; init; }

    public required int ParentProcessId { get; init; }
}

/// <summary>
/// Başlatılan helper'a geçici, hash-korumalı yol ve üst PID dışında veri aktarılmaz.
/// </summary>
internal sealed record LauncherUpdateHelperInvocation(
    string RequestPath,
    string RequestSha256,
    int ParentProcessId);
