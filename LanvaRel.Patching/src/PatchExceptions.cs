namespace LanvaRel.Patching;

/// <summary>
/// A manifest, signature, path or downloaded file failed a security rule; nothing unverified is
/// applied.
/// </summary>
public sealed class PatchSecurityException : Exception
{
    public PatchSecurityException(string message)
        : base(message)
    {
    }

    public PatchSecurityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The game or launcher files could not be brought back to a known state automatically, so
/// starting is blocked until they are repaired.
/// </summary>
public sealed class PatchRepairRequiredException : Exception
{
    public PatchRepairRequiredException(string message)
        : base(message)
    {
    }

    public PatchRepairRequiredException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
