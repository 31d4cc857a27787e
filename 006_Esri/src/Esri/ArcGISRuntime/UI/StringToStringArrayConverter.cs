using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Globalization;

namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// Provides a type converter to convert string array values to and from a string.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class StringToStringArrayConverter : TypeConverter
    {
        /// <summary>
        /// Gets a value indicating whether this converter can convert an object to the given destination type using the context.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="CanConvertTo(ITypeDescriptorContext, Type)"/> method for string[] and string values.
        /// </remarks>
        /// <param name="context">A <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="destinationType">A <see cref="System.Type"/> that represents the type you want to convert to.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Only string and string arrays are reported as targets; ConvertTo throws for any
            // other pair.
            return destinationType == typeof(string[]) || destinationType == typeof(string);
        }

        /// <summary>
        /// Gets a value indicating whether this converter can convert an object of the given type to the type of this converter.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="CanConvertFrom(ITypeDescriptorContext, Type)"/> method for string[] and string values.
        /// </remarks>
        /// <param name="context">A <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="sourceType">The type to convert from.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(string[]);
        }

        /// <summary>
        /// Converts the given object to the type of this converter, using the specified context and culture information.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="ConvertFrom(ITypeDescriptorContext, CultureInfo, Object)"/> method for string[] and string values.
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
            if (value == null)
            {
                return null;
            }

            string szValue = value as string;
            if (szValue != null) 
            {
                List<string> results = new List<string>();
                // Empty entries are dropped before trimming, so an entry of only spaces stays as
                // an empty string.
                foreach (string s in szValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each item is trimmed and any "&#44;" inside it is turned back into a comma.
                    // An entry can therefore hold a comma only by writing it as "&#44;". For
                    // example, "a, b&#44;c" gives "a" and "b,c".
                    results.Add(s.Trim().Replace("&#44;", ","));
                }
                // Text with no entries gives null rather than an empty array.
                if (results.Count == 0)
                {
                    return null;
                }
                return results.ToArray();
            }
            else if (value is string[])
            {
                return ConvertTo(context, culture, value, typeof(string));
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Converts the specified value object to the specified type.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="ConvertTo(ITypeDescriptorContext, CultureInfo, Object, Type)"/> method for string[] and string values.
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

            // Commas inside an item are written as "&#44;", so the item reads back whole.
            if (value is string[] && destinationType == typeof(string))
            {
                StringBuilder sb = new StringBuilder();
                foreach (string s in (string[])value)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(s?.Replace(",", "&#44;"));
                }
                return sb.ToString();
            }
            else if (value is string && destinationType == typeof(string[]))
            {
                return ConvertFrom(context, culture, value);
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
