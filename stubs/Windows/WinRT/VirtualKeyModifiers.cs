// Stand-in for WinRT Windows.System.VirtualKeyModifiers on a non-Windows build (same values).
namespace Windows.System;

[Flags]
public enum VirtualKeyModifiers : uint
{
    None = 0,
    Control = 1,
    Menu = 2,
    Shift = 4,
    Windows = 8
}
