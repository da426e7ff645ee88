/*
 * Produces a status label for a multi-binding from a connection id and the set of mounted
 * connection ids: the connected label when the id is in the set, otherwise the not-connected
 * label.
 */
using System.Globalization;
using System.Windows.Data;

namespace JalsaLor.Desktop.Converters;

public sealed class ConnectionMountStatusConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any missing or wrongly typed binding value, such as an unset value before the data
        // arrives, yields the not-connected label instead of throwing.
        if (values.Length < 2 || values[0] is not Guid connectionId || values[1] is not IReadOnlySet<Guid> mounted)
        {
            return "НЕ ПОДКЛЮЧЕН";
        }
        return mounted.Contains(connectionId) ? "ПОДКЛЮЧЕН" : "НЕ ПОДКЛЮЧЕН";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
