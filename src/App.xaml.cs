using System.Windows;

namespace GratyfikantNexoRcp;

/// <summary>Aplikacja WPF: zasoby (pedzle i style) wspolne dla okien i stron.</summary>
public partial class App : Application
{
}
