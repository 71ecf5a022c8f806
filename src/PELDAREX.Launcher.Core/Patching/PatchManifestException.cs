namespace PELDAREX.Launcher.Core.Patching;

/// <summary>Represents a deterministic patch-manifest validation failure.</summary>
public sealed class PatchManifestException : Exception
{
	/// <inheritdoc />
	public PatchManifestException(string message) : base(message)
	{
	}

	/// <inheritdoc />
	public PatchManifestException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
