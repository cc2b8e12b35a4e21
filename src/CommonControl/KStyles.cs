/*
 * Loads KStyles.xaml once and hands out the style of KForm, KRoundButton or KTextBox, which each
 * of them sets on itself when created. (A theme dictionary would need the assembly's ThemeInfo
 * attribute, and that attribute's PresentationFramework types crash Mono when the tests load the
 * assembly.)
 */
using System;
using System.Windows;

namespace dalroren.CommonControl
{
    internal static class KStyles
    {
        private static ResourceDictionary styles_;

        public static Style Get(Type type)
        {
            if (styles_ == null)
            {
                styles_ = (ResourceDictionary)Application.LoadComponent(new Uri("/dalroren;component/CommonControl/KStyles.xaml", UriKind.Relative));
            }
            return (Style)styles_[type];
        }
    }
}
