/*
 * Tells WPF that the default styles of the program's own controls (KForm, KRoundButton and the
 * controls that override DefaultStyleKey) are in Themes/Generic.xaml of this assembly.
 */
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
