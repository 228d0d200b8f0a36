/*
 * Multi-binding converter that reports whether two bound values are the same ServerGameInfo
 * instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PlayHub;

public class BorderSelect : IMultiValueConverter {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
        // Fewer than two values gives false; two non-game values both cast to null and compare
        // equal.
        if (values.Length < 2) return false;
        return ReferenceEquals(values[0] as ServerGameInfo, values[1] as ServerGameInfo);
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();
}
