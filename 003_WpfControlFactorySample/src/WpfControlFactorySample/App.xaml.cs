/*
 * Registers YesNoControl with ControlFactory when the application is constructed, and handles
 * exceptions that reach the WPF dispatcher by showing the innermost exception's message, titled
 * with its type name.
 */
using System;
using System.Windows;
using Jalmevia.WpfControls;

namespace WpfControlFactorySample
{
    public partial class App : Application
    {
        public App()
        {
            ControlFactory.Register<YesNoControl>();
            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception.GetBaseException();
            MessageBox.Show(ex.Message, ex.GetType().FullName);
            // Marking the exception handled keeps the application running instead of letting the
            // dispatcher exception terminate it.
            e.Handled = true;
        }
    }
}
