/*
 * Binding converter that turns a catalog path string into an absolute HTTPS Uri under the server
 * root.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PlayHub;

public class AbsoluteUrl : IValueConverter {
    /// <summary>
    /// Null, empty or non-string values yield UnsetValue so the target keeps its default; Resolve
    /// throws on a non-HTTPS result.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string path && !string.IsNullOrEmpty(path) ? AppConfig.Resolve(path) : DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
