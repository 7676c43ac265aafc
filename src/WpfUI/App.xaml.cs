using System.Windows;

namespace GenerateurLicence.WpfUI;

public partial class App : Application
{
}
