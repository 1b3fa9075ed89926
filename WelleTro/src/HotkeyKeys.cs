namespace WelleTro;

/// <summary>
/// The key codes and modifier bits that hotkey settings store, with the numeric values of the
/// Windows Forms Keys enum, so that stored bindings mean the same key in the Windows helper.
/// </summary>
public enum HotkeyKeys
{
    None = 0,
    Back = 8, Tab = 9, Enter = 13, ShiftKey = 16, ControlKey = 17, Menu = 18, Escape = 27, Space = 32,
    PageUp = 33, PageDown = 34, End = 35, Home = 36, Left = 37, Up = 38, Right = 39, Down = 40, Insert = 45, Delete = 46,
    D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
    OemSemicolon = 186, Oemplus = 187, Oemcomma = 188, OemMinus = 189, OemPeriod = 190, OemQuestion = 191,
    OemOpenBrackets = 219, OemPipe = 220, OemCloseBrackets = 221, OemQuotes = 222,
    KeyCode = 0xFFFF,
    Shift = 0x10000,
    Control = 0x20000,
    Alt = 0x40000,
    Modifiers = unchecked((int)0xFFFF0000),
}
