// Stand-in for the declarations Microsoft.Windows.CsWin32 would generate (that package is not
// served here): plain P/Invoke types in CsWin32's namespaces and shapes, only the members Breeze
// calls.
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

/// <summary>
/// Unlike CsWin32's HWND, this one defines no == or != operators, so two handles are compared
/// through Value or IsNull.
/// </summary>
public readonly struct HWND(nint value)
{
    public readonly nint Value = value;
    public static HWND Null => default;
    public bool IsNull => Value == 0;
    public static implicit operator nint(HWND value) => value.Value;
    public static explicit operator HWND(nint value) => new(value);
}

public readonly struct HINSTANCE(nint value)
{
    public readonly nint Value = value;
    public static explicit operator HINSTANCE(nint value) => new(value);
}

public readonly struct WPARAM(nuint value)
{
    public readonly nuint Value = value;
    public static implicit operator WPARAM(nuint value) => new(value);
}

public readonly struct LPARAM(nint value)
{
    public readonly nint Value = value;
    public static implicit operator LPARAM(nint value) => new(value);
}

public readonly struct LRESULT(nint value)
{
    public readonly nint Value = value;
    public static explicit operator LRESULT(nint value) => new(value);
}

public readonly unsafe struct PCWSTR(char* value)
{
    public readonly char* Value = value;
    public static explicit operator PCWSTR(char* value) => new(value);
}

public readonly unsafe struct PWSTR(char* value)
{
    public readonly char* Value = value;
    public static explicit operator PWSTR(char* value) => new(value);
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct HICON(nint value)
{
    public readonly nint Value = value;
}
