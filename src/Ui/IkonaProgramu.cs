using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GratyfikantNexoRcp.Ui;

/// <summary>Ikona okien programu.</summary>
public static class IkonaProgramu
{
    /// <summary>Placeholder: a blank 16x16 image until the program has its own icon.</summary>
    public static ImageSource Zrodlo() =>
        BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
}
