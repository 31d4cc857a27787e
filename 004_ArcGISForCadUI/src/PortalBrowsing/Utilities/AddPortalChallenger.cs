/*
 * Shows the add-portal window as a modal dialog on the application dispatcher and returns a task
 * whose result is whether any portals were added. The window's Closed handler completes the task
 * from the view model.
 */
using ArcGISForCad.App;
using ArcGISForCad.UI.PortalBrowsing.AddData.View;
using ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ArcGISForCad.UI.PortalBrowsing.Utilities
{
  class AddPortalChallenger : IAddPortalHandler
  {
    private readonly Dispatcher _dispatcher;
    private TaskCompletionSource<bool> _tcs;

    public AddPortalChallenger()
    {
      // Falls back to the current thread's dispatcher when no WPF application object exists.
      _dispatcher = Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;
    }

    public Task<bool> AddPortalAsync()
    {
      Window add;
      // A still-pending earlier request is finished with false before the new one replaces it.
      if (_tcs != null && !_tcs.Task.IsCompleted)
        _tcs.SetResult(false);
      _tcs = new TaskCompletionSource<bool>();
      // Invoke blocks until the modal dialog closes, so the returned task has usually been
      // completed by then.
      _dispatcher.Invoke(() =>
      {
        add = CreateWindow();
        add.Closed += AddOnClosed;
        add.ShowDialog();
      });
      add = null;
      return _tcs.Task;
    }

    private void AddOnClosed(object sender, EventArgs e)
    {
      var win = (Window)sender;
      var viewModel = (AddPortalUrlViewModel)win.DataContext;
      _tcs.SetResult(viewModel.PortalsAdded);
      win.Closed -= AddOnClosed;
    }

    private Window CreateWindow()
    {
      var win = new AddPortalUrlWindow(new AddPortalUrlViewModel());

      AfcSession.CurrentSession.SetWindowHost(win);
      return win;
    }

  }
}
