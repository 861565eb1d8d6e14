/*
 * Converts between NodaTime LocalDate and DateTime for WPF bindings. Forward it turns a LocalDate
 * into a midnight DateTime of Unspecified kind; back it keeps only the calendar date. UnsetValue
 * and null pass through, and any other type throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using NodaTime;

namespace Belroto.Audit.Usage.Util;

public class LocalDateToDateTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // UnsetValue is passed on unchanged so the binding treats it as having no value instead of
        // failing.
        if(value == DependencyProperty.UnsetValue)
        {
            return DependencyProperty.UnsetValue;
        }

        if (value == null)
        {
            return null;
        }

        if (value is LocalDate localDate)
        {
            // The result is midnight with Unspecified kind, so no time-zone shift is applied when
            // it is shown.
            return new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0, DateTimeKind.Unspecified);
        }

        if (Nullable.GetUnderlyingType(value.GetType()) == typeof(LocalDate))
        {
            var nullableLocalDate = (LocalDate?)value;
            if (nullableLocalDate is not null)
            {
                return new DateTime(nullableLocalDate.Value.Year, nullableLocalDate.Value.Month, nullableLocalDate.Value.Day, 0, 0, 0, DateTimeKind.Unspecified);
            }  
            else
            {
                return null;
            }
        }

        // A DateTime source is already in the target shape, so it is returned as is.
        if (value is DateTime dateTime)
        {
            // nothing to do.
            return dateTime;
        }

        throw new InvalidOperationException("LocalDateToDateTimeConverter cannot convert from type " + value.GetType().FullName);
    }

    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if(value == DependencyProperty.UnsetValue)
        {
            return DependencyProperty.UnsetValue;
        }

        if (value == null)
        {
            return null;
        }

        if (value is DateTime dateTime)
        {
            // The time of day and Kind are dropped: a DateTime at 17:30 on some day yields the
            // LocalDate for that same day.
            var localDate = new LocalDate(dateTime.Year, dateTime.Month, dateTime.Day);

            return localDate;
        }

        if (Nullable.GetUnderlyingType(value.GetType()) == typeof(DateTime))
        {
            var nullableDateTime = (DateTime?)value;
            if (nullableDateTime is not null)
            {
                return new LocalDate(nullableDateTime.Value.Year, nullableDateTime.Value.Month, nullableDateTime.Value.Day);
            }
            else
            {
                return null;
            }
        }

        // Any type other than DateTime throws, so a wrong binding source shows up at once.
        throw new InvalidOperationException("LocalDateToDateTimeConverter cannot convert back from type " + value.GetType().FullName);
    }
}
