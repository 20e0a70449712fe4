/*
 * One-way Avalonia converter that returns true when the bound string equals the parameter string
 * and false when they differ, and returns DoNothing otherwise; ConvertBack always throws
 * NotSupportedException.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

#nullable enable

namespace DortaTor.DiagramViewer.Converters;

public class StringToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string str && parameter is string strParam)
            return str == strParam;
        return BindingOperations.DoNothing;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
