// Stand-in for Vanara.PInvoke.Ole (Ole32.PROPERTYKEY), which NuGet does not serve here.
namespace Vanara.PInvoke;

public static class Ole32
{
    public readonly record struct PROPERTYKEY(Guid fmtid, uint pid);
}
