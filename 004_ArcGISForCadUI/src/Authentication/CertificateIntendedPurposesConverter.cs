/*
 * One-way WPF converter that turns a certificate into a comma-separated list of the friendly names
 * of its enhanced key usages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Data;

namespace ArcGISForCad.UI.Authentication
{
  internal class CertificateIntendedPurposesConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is X509Certificate2 certificate)
      {
        try
        {
          List<string> enhancedKeyUsages = new List<string>();
          foreach (var extension in certificate.Extensions)
          {
            // Extensions are matched by the OID friendly name, ignoring case, and the loop stops
            // at the first match, so only one such extension is read.
            if (!string.Equals(extension.Oid.FriendlyName, "Enhanced Key Usage", StringComparison.OrdinalIgnoreCase))
              continue;

            foreach (var oid in ((X509EnhancedKeyUsageExtension)extension).EnhancedKeyUsages)
              enhancedKeyUsages.Add(oid.FriendlyName);

            break;
          }

          // A certificate without that extension yields an empty string, and any exception, such
          // as a failed cast, also ends in the empty result.
          return string.Join(", ", enhancedKeyUsages);
        }
        catch
        {
          // Intentionally empty - empty string result expected.
        }
      }

      return "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => DependencyProperty.UnsetValue;
  }
}
