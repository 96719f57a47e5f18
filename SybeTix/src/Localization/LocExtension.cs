/*
 * A XAML markup extension that looks up Key through LocalizationManager.GetString once, when the
 * markup is loaded, in the culture current at that moment.
 */
using System;
using System.Text;
using System.Windows.Markup;

namespace SybeTix.Localization
{
    public class LocExtension : MarkupExtension
    {
        public string Key { get; set; }

        public LocExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return LocalizationManager.GetString(Key);
        }
    }
}
