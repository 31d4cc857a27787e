/*
 * Shows nested progress text in a single AutoCAD status bar pane. The pane and the message stack
 * are static, so all instances share them, while each instance counts the messages it pushed and
 * pops that many on Dispose. After popping, the pane shows whatever message is now on top, or is
 * taken off the status bar once the stack is empty, so an inner using block's text replaces the
 * outer one only until the inner instance is disposed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;

namespace ArcGISForAutoCAD.Common.DisplayMessageService
{
    public class AfaStatusBarMessage : IDisposable
    {
        #region fields

        private static Pane _statusMessagePane;
        private static Stack<string> _messages;
        /// <summary>
        /// Pushes made by this instance, including the constructor's; e.g. two pushes on top of
        /// another instance's one message are popped on Dispose, leaving that message shown.
        /// </summary>
        private int _popCount;

        #endregion fields

        #region destructor

        ~AfaStatusBarMessage()
        {
            RemoveStatusPane();
            Dispose(false);
        }

        #endregion destructor

        #region constructor
        public AfaStatusBarMessage(string text)
        {
            try
            {
                // Created lazily by the first instance and kept for all later ones.
                if (_messages == null)
                {
                    _messages = new Stack<string>();
                }
                if (_statusMessagePane == null)
                {
                    _statusMessagePane = new Pane { Style = PaneStyles.Normal };
                }
                PushMessage(text);
            }
            catch (Exception ex)
            {
                ex.LogDebug();
            }
        }

        #endregion constructor

        #region public methods

        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                ex.LogDebug();
            }
        }

        public void PushMessage(string message)
        {
            // Null or empty text is neither pushed nor counted.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            _messages.Push(message);
            _popCount++;
            DisplayTopMessage();
        }

        #endregion public methods

        #region protected methods
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // The count check stops early if the stack was already cleared, so Pop is never called
            // on an empty stack.
            while (_popCount > 0 && _messages.Count > 0)
            {
                _messages.Pop();
                _popCount--;
            }

            if (_messages.Count > 0)
            {
                DisplayTopMessage();
            }
            else
            {
                RemoveStatusPane();
            }
        }

        #endregion protected methods

        #region private methods
        private static void DisplayTopMessage()
        {
            if (_statusMessagePane == null)
            {
                return;
            }

            try
            {
                var statusBarPanes = Application.StatusBar.Panes;
                // The pane is added on first display and again after RemoveStatusPane took it off
                // the bar.
                if (!statusBarPanes.Contains(_statusMessagePane))
                {
                    statusBarPanes.Add(_statusMessagePane);
                }

                _statusMessagePane.Text = _messages.Peek();
                Application.StatusBar.Update();
            }
            catch (Exception ex)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
            }
        }

        private static void RemoveStatusPane()
        {
            try
            {
                StatusBar statusbar = Application.StatusBar;
                _messages.Clear();
                _statusMessagePane.Text = null;
                statusbar.Panes.Remove(_statusMessagePane);
                statusbar.Update();
            }
            catch (Exception ex)
            {
                ex.LogDebug();
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
            }
        }
        #endregion private methods
    }
}
