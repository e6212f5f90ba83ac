/*
 * Warning page listing the activation servers reported by the check run at initialization. It is
 * skipped when that run captured no output. On load, it parses the captured output into server
 * entries, binds them through a collection view to the list, fills the message texts from
 * resources and shows a warning icon. A hyperlink opens an activation web page.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using IRockwellSetup;
using System.Collections.ObjectModel;
using System.Windows.Data;
using CommonInstallPlugin.Resources;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace CommonInstallPlugin
{
    public partial class FTAServerNotePage : UserControl, IInstallPage
    {
        CollectionViewSource view = new CollectionViewSource();
        ObservableCollection<ActivationServer> servers = new ObservableCollection<ActivationServer>();

        public FTAServerNotePage()
        {
            this.InitializeComponent();
        }

        public bool OnNext ()
        {
            return true;
        }
        /// <summary>
        /// Hidden when GetServerNames is empty, which holds before any check and after any later
        /// process run resets the output.
        /// </summary>
        public bool ShouldSkip()
        {
            if (string.IsNullOrEmpty(FTAServerManager.GetServerNames()))
            {
                return true;
            }
            return false;
        }

        public void SetInstallState()
        {
        }

        public void Reload()
        {

        }

        public bool ShouldReload()
        {
            return true;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load parses the captured output again into a new collection and rebinds the
            // view to it.
            servers = FTAServerManager.GetServerList();
            view.Source = servers;
            this.listView1.DataContext = view;

            tbMessage.Text = CommonInstallPlugin.Resources.Resources.IDS_FTA_SERVER_NOTE1;
            tbUpdateGuidMessage.Text = CommonInstallPlugin.Resources.Resources.IDS_FTA_SERVER_NOTE2;

            // Set Image; the bitmap is copied, so the GDI handle and the resource bitmap are freed.
            Bitmap warning = CommonInstallPlugin.Resources.Resources.WarningLarge;
            IntPtr hBitmap = warning.GetHbitmap();
            ImageSource img = Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
            warning.Dispose();
            this.imageIcon.Source = img;
        }

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Process.Start hands the address to the shell; any failure is shown in a message box.
        /// </summary>
        private void hlLink_Click(object sender, RoutedEventArgs e)
        {
            string target = "https://activate.example/";
            try
            {
                System.Diagnostics.Process.Start(target);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        #region IInstallPage
        /// <summary>
        /// Reapplies only the two message texts; the list and the icon stay as they are.
        /// </summary>
        public void ReloadRequired()
        {
            tbMessage.Text = CommonInstallPlugin.Resources.Resources.IDS_FTA_SERVER_NOTE1;
            tbUpdateGuidMessage.Text = CommonInstallPlugin.Resources.Resources.IDS_FTA_SERVER_NOTE2;
        }
        #endregion
    }   
}
