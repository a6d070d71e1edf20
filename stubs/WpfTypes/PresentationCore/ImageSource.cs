// STAND-IN : pas WPF. Identité du type ImageSource de la signature de IWPFSettingsV2, pour
// que CoreCLR charge la classe du plugin dans les tests et l'exemple (voir Control.cs).
namespace System.Windows.Media
{
    public class ImageSource
    {
    }
}
