using System.Text;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     The name-taking forms of the Objective-C runtime and loader entry points: each passes its
///     name on as a NUL-terminated UTF-8 string.
/// </summary>
internal static partial class MacNotificationPermission
{
    private static unsafe nint GetClass(string name)
    {
        fixed (byte* text = Utf8(name)) return objc_getClass(text);
    }

    private static unsafe nint Selector(string name)
    {
        fixed (byte* text = Utf8(name)) return sel_registerName(text);
    }

    private static unsafe nint OpenLibrary(string path, int mode)
    {
        fixed (byte* text = Utf8(path)) return dlopen(text, mode);
    }

    private static unsafe nint GetSymbol(nint library, string name)
    {
        fixed (byte* text = Utf8(name)) return dlsym(library, text);
    }

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + '\0');
}
