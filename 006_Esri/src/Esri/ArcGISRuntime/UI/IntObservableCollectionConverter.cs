using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Esri.ArcGISRuntime.Properties;

namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// Provides a type converter to convert <see cref="System.Collections.ObjectModel.ObservableCollection{Int32}"/> (such as that
    /// returned by a <see cref="WmsLayer"/> object's <see cref="Layer.VisibleLayers"/> property) object to and
    /// from a string.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class IntObservableCollectionConverter : TypeConverter
    {
        /// <summary>
        /// Gets a value indicating whether this converter can convert an object of the given type to the type of this converter.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="CanConvertFrom(ITypeDescriptorContext, Type)"/> method for <see cref="System.ObservableCollection{Int32}"/> types.
        /// </remarks>
        /// <param name="context">A <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="sourceType">The type to convert from.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override Boolean CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // A string or an ObservableCollection of strings is accepted as input, but ConvertFrom
            // only handles strings. A collection of strings reaches it as null and comes back as
            // null.
            return sourceType == typeof(String) || sourceType == typeof(ObservableCollection<String>);
        }

        /// <summary>
        /// Gets a value indicating whether this converter can convert an object to the given destination type using the context.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="CanConvertTo(ITypeDescriptorContext, Type)"/> method for <see cref="System.ObservableCollection{Int32}"/> types.
        /// </remarks>
        /// <param name="context">A <see cref="System.ITypeDescriptorContext"/> that provides a format context.
        /// This can be null.</param>
        /// <param name="destinationType">A <see cref="System.Type"/> that represents the type you want to convert to.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override Boolean CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return (destinationType == typeof(string) || destinationType == typeof(ObservableCollection<Int32>)) || base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Converts the given object to the type of this converter, using the specified context and culture information.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="ConvertFrom(ITypeDescriptorContext, CultureInfo, Object)"/> method for <see cref="System.ObservableCollection{Int32}"/> types.
        /// </remarks>
        /// <param name="context">An <see cref="System.ITypeDescriptorContext"/> that provides a format context. This can be null.</param>
        /// <param name="culture">The <see cref="System.Globalization.CultureInfo"/> to use as the current culture.</param>
        /// <param name="value">The <see cref="System.Object"/> to convert.</param>
        /// <returns>
        /// An <see cref="System.Object"/> that represents the converted value.
        /// </returns>
        /// <exception cref="NotSupportedException">Thrown if the conversion could not be performed.</exception>
        public override Object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, Object value)
        {
            // Anything that is not a string becomes null here and yields null rather than an
            // exception.
            return ConvertFromStringInternal(value as string);
        }

        /// <summary>
        /// Converts the specified value object to the specified type.
        /// </summary>
        /// <remarks>
        /// Specializes the <see cref="ConvertTo(ITypeDescriptorContext,CultureInfo,Object,Type)"/> method for <see cref="System.ObservableCollection{Int32}"/> types.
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
        public override Object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, Object value, Type destinationType)
        {
            if (destinationType == null)
            {
                throw new ArgumentNullException("destinationType", Resources.GetString(ResourceKeys.ErrorCannotBeNull));
            }
            // Only an ObservableCollection of Int32 going to string is handled here. Every other
            // pair goes to the base converter.
            if (destinationType == typeof(string) && value is ObservableCollection<Int32>)
            {
                    return ConvertToStringInternal(value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        private Object ConvertFromStringInternal(string text)
        {
            if (text == null)
            {
                return null;
            }

            // Entries that do not parse are skipped without error, so "1,x,,3" yields 1 and 3, and
            // an empty string yields an empty collection rather than null.
            string[] textStrs = text.Split(',');
            ObservableCollection<Int32> result = new ObservableCollection<Int32>();
            foreach (string textStr in textStrs)
            {
                Int32 textInt;
                if (Int32.TryParse(textStr, out textInt))
                {
                    result.Add(textInt);
                }
            }
            return result;
        }

        private string ConvertToStringInternal(object value)
        {
            if (value is ObservableCollection<Int32>)
            {
                // Written with no spaces, so 1, 2 and 3 become "1,2,3", which
                // ConvertFromStringInternal reads back to the same numbers.
                return String.Join(",", (ObservableCollection<Int32>)value);
            }

            throw new NotSupportedException();
        }
    }
}
