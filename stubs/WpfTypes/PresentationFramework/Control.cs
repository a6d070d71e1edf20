// STAND-IN : pas WPF. Pour charger une classe qui implémente IWPFSettingsV2, CoreCLR doit
// résoudre les types WPF de sa signature (Control, ImageSource) ; WPF ne se charge pas sous
// Linux. Cet assemblage ne porte que le nom du type, pour les tests et l'exemple : rien de WPF
// ne s'exécute et le panneau de réglages n'est jamais construit.
namespace System.Windows.Controls
{
    public class Control
    {
    }
}
