// Stand-in for MaterialDesignThemes, which no registry serves: only the members MercuDyn's client
// uses. DialogHost.Show opens a dialog on a loaded host and returns a task that completes when the
// dialog's session is closed, with the parameter passed to Close.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; }
    }

    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }

        /// <summary>The parameter passed to Close (null for Close()).</summary>
        public object Parameter { get; }

        internal bool IsCancelled { get; private set; }

        /// <summary>Keeps the dialog open.</summary>
        public void Cancel() => IsCancelled = true;
    }

    /// <summary>One opening of a dialog on a host, from Show until Close.</summary>
    public class DialogSession
    {
        private readonly DialogHost _host;
        private readonly DialogClosingEventHandler _closingHandler;
        private readonly TaskCompletionSource<object> _result = new TaskCompletionSource<object>();

        internal DialogSession(DialogHost host, DialogClosingEventHandler closingHandler)
        {
            _host = host;
            _closingHandler = closingHandler;
        }

        public bool IsEnded { get; private set; }

        internal Task<object> Task => _result.Task;

        /// <summary>Replaces the content of the open dialog.</summary>
        public void UpdateContent(object content) => _host.DialogContent = content;

        public void Close() => Close(null);

        /// <summary>
        /// Raises the closing handler (sender: the host, whose DialogContent is still the dialog);
        /// unless the handler cancels, ends the session, closes the host and completes Show's task
        /// with the parameter.
        /// </summary>
        public void Close(object parameter)
        {
            if (IsEnded)
                throw new InvalidOperationException("The dialog session has ended.");

            var args = new DialogClosingEventArgs(this, parameter);
            _closingHandler?.Invoke(_host, args);
            if (args.IsCancelled)
                return;

            IsEnded = true;
            _host.EndSession(this);
            _result.SetResult(parameter);
        }
    }

    /// <summary>Hosts one dialog at a time over its content.</summary>
    public class DialogHost : ContentControl
    {
        private static readonly HashSet<DialogHost> LoadedHosts = new HashSet<DialogHost>();

        /// <summary>Closes the open dialog with the command's parameter.</summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        private DialogSession _session;

        public DialogHost()
        {
            Loaded += (s, e) => LoadedHosts.Add(this);
            Unloaded += (s, e) => LoadedHosts.Remove(this);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                (s, e) => _session?.Close(e.Parameter),
                (s, e) => e.CanExecute = _session != null));
        }

        /// <summary>Names the host for Show; null matches a null identifier.</summary>
        public object Identifier { get; set; }

        public bool IsOpen { get; private set; }

        public object DialogContent { get; set; }

        /// <summary>
        /// Opens the content as a dialog on the loaded host whose Identifier equals the one given,
        /// calls the opened handler with the new session, and returns a task that completes with the
        /// parameter passed to the session's Close.
        /// </summary>
        /// <remarks>A failure (no such host, host already open) comes back as a faulted task.</remarks>
        public static async Task<object> Show(object content, object dialogIdentifier,
            DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            var hosts = LoadedHosts.Where(h => Equals(h.Identifier, dialogIdentifier)).ToList();
            if (hosts.Count == 0)
                throw new InvalidOperationException("No loaded DialogHost has the identifier " + (dialogIdentifier ?? "null") + ".");
            if (hosts.Count > 1)
                throw new InvalidOperationException("Several loaded DialogHosts have the identifier " + (dialogIdentifier ?? "null") + ".");
            return await hosts[0].Open(content, openedEventHandler, closingEventHandler);
        }

        private Task<object> Open(object content, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            if (IsOpen)
                throw new InvalidOperationException("The DialogHost is already open.");

            _session = new DialogSession(this, closingEventHandler);
            DialogContent = content;
            IsOpen = true;
            openedEventHandler?.Invoke(this, new DialogOpenedEventArgs(_session));
            return _session.Task;
        }

        internal void EndSession(DialogSession session)
        {
            if (_session != session)
                return;
            _session = null;
            IsOpen = false;
        }
    }
}
