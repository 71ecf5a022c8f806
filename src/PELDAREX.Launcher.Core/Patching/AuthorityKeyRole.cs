/*
 * Three authority key roles; a default value reads as Baseline.
 */
namespace PELDAREX.Launcher.Core.Patching;

public enum AuthorityKeyRole
{
    Baseline,
    Release,
    Current
}
