/*
 * Converts a certificate into its subject simple name and email name for display, returning an
 * empty string for any other value.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Data;

namespace ArcGISForCad.UI.Authentication
{
  internal class CertificateIssuedToConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (!(value is X509Certificate2 certificate))
        return "";

      string subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
      string email = certificate.GetNameInfo(X509NameType.EmailName, false);

      // When both names are present they go on separate lines; otherwise concatenation yields
      // whichever one exists, or an empty string.
      return (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(email))
          ? $"{subject}{email}"
          : $"{subject}{Environment.NewLine}{email}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => DependencyProperty.UnsetValue;
  }
}
