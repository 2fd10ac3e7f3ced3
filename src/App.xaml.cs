/*
 * WPF application class whose constructor calls NativeLoader.Init once, when the application
 * object is created.
 */
using System.Windows;
namespace IC7300Sdr;

public partial class App : Application
{
    public App()
    {
        // Runs in the constructor, so it happens before the Startup event and before any window is
        // shown.
        NativeLoader.Init();
    }
}
