/*
 * Holds a single command that only raises OnRequestClose so the owner can close its window; each
 * read of RunCommand creates a new RelayCommand.
 */
namespace IndoorsForAutoCAD.UI
{
  using System;
  using System.Windows.Input;
  using Common;

  public class RunChecksViewModel : NotifyPropertyChangedBase
  {
    public event EventHandler OnRequestClose;
    public ICommand RunCommand
    {
      get { return new RelayCommand(_ => { RunChecks(); }, null); }
    }
    private void RunChecks()
    {
      OnRequestClose(this, new EventArgs());
    }
  }
}
