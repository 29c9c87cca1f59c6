using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Core.Converters;

/// <summary>
/// True when the bound enum value equals the converter parameter. The parameter may be the enum
/// value itself or its name, as XAML passes it as text. Converting back turns true into the
/// parameter's value, so a radio button can select an enum value.
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum && Equals(value, ParameterValue(value.GetType(), parameter));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return value is true && enumType.IsEnum
            ? ParameterValue(enumType, parameter)
            : BindingOperations.DoNothing;
    }

    private static object? ParameterValue(Type enumType, object? parameter) => parameter switch
    {
        string name when Enum.TryParse(enumType, name, out var parsed) => parsed,
        _ => parameter,
    };
}
