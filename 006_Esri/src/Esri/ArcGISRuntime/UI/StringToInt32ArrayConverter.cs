using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using Esri.ArcGISRuntime.Properties;
using System.Globalization;

namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// Provides a type converter to convert Int32 array values to and from a string.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class StringToInt32ArrayConverter : TypeConverter
    {
        /// <summary>
        /// Gets a value indicating whether this converter can convert an object to the given destination type using the context.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="CanConvertTo(ITypeDescriptorContext, Type)"/> method for Int32[] and string values.
        /// </remarks>
        /// <param name="context">A <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="destinationType">A <see cref="System.Type"/> that represents the type you want to convert to.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Only string and Int32 arrays are reported as targets; ConvertTo throws for any other
            // pair.
            return destinationType == typeof(Int32[]) || destinationType == typeof(string);
        }

        /// <summary>
        /// Gets a value indicating whether this converter can convert an object of the given type to the type of this converter.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="CanConvertFrom(ITypeDescriptorContext, Type)"/> method for Int32[] and string values.
        /// </remarks>
        /// <param name="context">A <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="sourceType">The type to convert from.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(Int32[]);
        }

        /// <summary>
        /// Converts the given object to the type of this converter, using the specified context and culture information.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="ConvertFrom(ITypeDescriptorContext, CultureInfo, Object)"/> method for Int32[] and string values.
        /// </remarks>
        /// <exception cref="NotSupportedException">Thrown if the conversion could not be performed.</exception>
        /// <param name="context">An <see cref="System.ITypeDescriptorContext"/> that provides a format context. This can be null.</param>
        /// <param name="culture">The <see cref="System.Globalization.CultureInfo"/> to use as the current culture.</param>
        /// <param name="value">The <see cref="System.Object"/> to convert.</param>
        /// <returns>
        /// An <see cref="System.Object"/> that represents the converted value.
        /// </returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Null passes through as null.
            if (value == null)
            {
                return null;
            }

            string szValue = value as string;
            if (szValue != null)
            {
                List<int> results = new List<int>();
                // Empty entries are dropped, so "1,,2" gives 1 and 2. A non-number, or a value
                // outside Int32, throws FormatException or OverflowException.
                foreach (string s in szValue.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries))
                {
                    results.Add(int.Parse(s));
                }
                // Text with no entries, such as an empty string or ",,", gives null rather than an
                // empty array.
                if (results.Count == 0)
                {
                    return null;
                }
                return results.ToArray();
            }
            else if (value is int[])
            {
                // An int array given as input is turned into its comma-joined string, not returned
                // as an array.
                return ConvertTo(context, culture, value, typeof(string));
            }
            else
            {
                throw new NotSupportedException(String.Format(Resources.GetString(ResourceKeys.InvalidArgumentTypeTemplate), typeof(Int32[])));
            }
        }

        /// <summary>
        /// Converts the specified value object to the specified type.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="ConvertTo(ITypeDescriptorContext, CultureInfo, Object, Type)"/> method for Int32[] and string values.
        /// </remarks>
        /// <exception cref="NotSupportedException">Thrown if the conversion could not be performed.</exception>
        /// <param name="context">An <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="culture">The <see cref="System.Globalization.CultureInfo"/> to use as the current culture.</param>
        /// <param name="value">The value to convert.</param>
        /// <param name="destinationType">The type to convert the value to.</param>
        /// <returns>
        /// An <see cref="System.Object"/> that represents the converted value.
        /// </returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value == null)
            {
                return null;
            }

            // 1, 2 and 3 become "1,2,3". An empty array gives an empty string, which ConvertFrom
            // reads back as null.
            if (value is int[] && destinationType == typeof(string))
            {
                StringBuilder sb = new StringBuilder();
                foreach (int i in (int[])value)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(i);
                }
                return sb.ToString();
            }
            else if (value is string && destinationType == typeof(int[]))
            {
                return ConvertFrom(context, culture, value);
            }
            else
            {
                throw new NotSupportedException(Resources.GetString(ResourceKeys.CannotConvert));
            }
        }
    }
}
