using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ClientPA.ViewModels;

namespace ClientPA.Views
{
    /// <summary>The evaluation editor's window (EVALEditorVM): closing asks the view model, and the view model's lock
    /// and unlock requests stop and resume the window's redrawing around long changes.</summary>
    public partial class EVALEditor : Window
    {
        [DllImport("user32.dll")]
        private static extern bool LockWindowUpdate(IntPtr hWnd);

        public EVALEditor()
        {
            InitializeComponent();
            // The lock and unlock events are wired for each new EVALEditorVM set as DataContext.
            DataContextChanged += (s, e) =>
            {
                var vm = e.NewValue as EVALEditorVM;
                if (vm == null)
                    return;
                // The handle is read when the event fires. Locking stops the window from
                // redrawing.
                vm.LockWindowUpdate += (o, a) => LockWindowUpdate(new WindowInteropHelper(this).Handle);
                // Passing IntPtr.Zero to LockWindowUpdate releases whichever window is locked.
                vm.UnlockWindowUpdate += (o, a) => LockWindowUpdate(IntPtr.Zero);
            };
        }

        /// <summary>
        /// When the view model is not already closing, its cancel command decides the close, and it
        /// gets e so it can cancel.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var vm = DataContext as EVALEditorVM;
            if (vm != null && !vm.Closing)
                vm.CommandCancel.Execute(e);
        }
    }
}
