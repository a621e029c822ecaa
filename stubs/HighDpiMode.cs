// Stand-in for .NET's HighDpiMode and Application.SetHighDpiMode, which net48 and Mono's WinForms lack.
// Mono has no DPI modes to set, so the call sets nothing and answers false, as .NET does when a mode cannot be set.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    SystemAware = 1
}

public static class HighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
