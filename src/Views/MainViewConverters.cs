/*
 * The converters MainView.xaml uses: which panel or popup shows, and the country-filter radios.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace BrireNex.Views
{
    public partial class MainView
    {
        /// <summary>
        /// True when the element's Tag names the shown panel or the shown popup.
        /// </summary>
        public static readonly IMultiValueConverter TagEqualsConverter = new TagEquals();

        /// <summary>
        /// A radio button is checked when the value equals its parameter, and checking it sets the value.
        /// </summary>
        public static readonly IValueConverter IntEqualsConverter = new IntEquals();

        private class TagEquals : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                return values[0] != null && values.Skip(1).Any(v => Equals(v, values[0]));
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        private class IntEquals : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value.ToString() == parameter.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return true.Equals(value) ? int.Parse(parameter.ToString()) : Binding.DoNothing;
            }
        }
    }
}
