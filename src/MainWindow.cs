/*
 * Hosts the main window around one Radio, which is created after InitializeComponent and attached
 * to Panel. Closing the window calls its Shutdown. F11 toggles fullscreen, and any other key goes
 * to the radio's OnKey.
 */
using System.Windows;
using System.Windows.Controls;

namespace IC7300Sdr;

public partial class MainWindow : Window
{
    readonly Radio radio;

    public MainWindow()
    {
        InitializeComponent();
        radio = new Radio();
        Panel.Attach(radio);
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        radio.Shutdown();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F11)
        {   // fullscreen toggle
            // Fullscreen means both maximized and borderless, so a maximized window with a border
            // goes fullscreen.
            if (WindowState == WindowState.Maximized && WindowStyle == WindowStyle.None)
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
            }
            e.Handled = true;
            return;
        }
        // Only keys the radio accepts are marked handled, so the rest still reach the controls.
        if (radio.OnKey(e.Key, System.Windows.Input.Keyboard.Modifiers))
            e.Handled = true;
    }
}
