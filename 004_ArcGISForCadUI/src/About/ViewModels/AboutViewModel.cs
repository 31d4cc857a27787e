/*
 * Fills four display strings for an about view once, in the constructor, from the session service,
 * and exposes each through a property whose setter passes the new value and the property name to
 * the base class Set helper.
 */
using System;

using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.About.ViewModels
{
  public class AboutViewModel : ViewModel
  {
    #region Fields
    private string _applicationName;
    private string _applicationVersion;
    private string _copyrightInfo;
    private string _productTagline;
    #endregion

    #region Constructors

    /// <summary>
    /// The service is read only here, so the values reflect the session as it was when the view
    /// model was built.
    /// </summary>
    public AboutViewModel(ISessionService sessionService)
    {
      ApplicationName = sessionService.GetApplicationName();
      // Only the version gets a prefix: if the service returns 2.1, the property holds "Version
      // 2.1".
      ApplicationVersion = $"Version {sessionService.GetApplicationVersion()}";
      CopyrightInfo = sessionService.GetCopyrightInfo();
      ProductTagline = sessionService.GetProductTagline();
    }

    #endregion


    #region Properties

    public string ApplicationName
    {
      get => _applicationName;
      set => Set(nameof(ApplicationName), ref _applicationName, value);
    }

    public string ApplicationVersion
    {
      get => _applicationVersion;
      set => Set(nameof(ApplicationVersion), ref _applicationVersion, value);
    }

    public string CopyrightInfo
    {
      get => _copyrightInfo;
      set => Set(nameof(CopyrightInfo), ref _copyrightInfo, value);
    }

    public string ProductTagline
    {
      get => _productTagline;
      set => Set(nameof(ProductTagline), ref _productTagline, value);
    }

    #endregion
  }
}
