namespace TelbeRia.Models;

public enum BrinovelModel
{
    Jamerson,
    JamersonL54,
    JamersonL57,
    Buffett,
    Cohen,
    Phife,
    Lesh,
    NotBrinovel,
    UnknownBrinovelModel
}
