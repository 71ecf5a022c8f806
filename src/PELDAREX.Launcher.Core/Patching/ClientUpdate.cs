namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Classification for one declared client file. Valid is 0, so a default value reads as valid.
/// </summary>
public enum ClientFileState
{
    Valid,
    Missing,
    SizeMismatch,
    HashMismatch
}

public enum EffectiveClientFileAuthority
{
    Baseline,
    Ilf
}

public interface IPinnedRootKeyRegistry
{
    /// <summary>
    /// Returns false for an unknown key ID. Read the out value only on true.
    /// </summary>
    bool TryGetSubjectPublicKeyInfo(string keyId, out ReadOnlyMemory<byte> subjectPublicKeyInfo);
}

public enum ManagedDeletionState
{
    AlreadyAbsent,
    Required,
    Conflict
}

public enum PatchProgressStage
{
    Downloading,
    Installing,
    Finalizing
}

public enum UnknownClientFileDisposition
{
    AllowedRuntimeLog,
    AllowedGeneratedRuntimeFile,
    Conflict
}
