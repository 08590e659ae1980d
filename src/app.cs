namespace UVOutliner
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// The program's WPF application. This library has no main window, so it has no
    /// StartupUri and no Main.
    /// </summary>
    public class app : Application
    {
        /// <summary>
        /// Lets the current dispatcher run what is queued for it at a higher priority than
        /// Background before returning.
        /// </summary>
        public static void DoEvents()
        {
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }
    }
}
