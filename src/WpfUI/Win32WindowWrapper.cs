using System.Windows;
using System.Windows.Interop;

namespace GenerateurLicence.WpfUI;

/// <summary>Présente une fenêtre WPF comme propriétaire d'une boîte de dialogue Windows Forms.</summary>
public sealed class Win32WindowWrapper : System.Windows.Forms.IWin32Window
{
    public Win32WindowWrapper(Window window) => Handle = new WindowInteropHelper(window).Handle;

    public IntPtr Handle { get; }
}
