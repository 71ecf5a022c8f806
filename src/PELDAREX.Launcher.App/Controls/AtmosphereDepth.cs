namespace PELDAREX.Launcher.App.Controls;

/// <summary>Which plane an AtmosphereLayer draws; FarStorm also breathes the storm glow behind the mist.</summary>
public enum AtmosphereDepth
{
    Distant,
    Near,
    FarStorm
}
