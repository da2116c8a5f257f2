namespace TelbeRia.Models;

public enum FxType
{
    Lfx,
    Gfx,
    Sfx,
    Mfx,
    Efx
}
