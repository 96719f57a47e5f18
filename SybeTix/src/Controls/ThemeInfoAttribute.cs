// Controls that set DefaultStyleKey (SettingRowCtrl) take their default template from
// Themes/Generic.xaml in this assembly.
[assembly: System.Windows.ThemeInfo(System.Windows.ResourceDictionaryLocation.None, System.Windows.ResourceDictionaryLocation.SourceAssembly)]
