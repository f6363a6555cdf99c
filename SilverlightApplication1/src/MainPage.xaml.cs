/*
 * Loads the page's XAML, then binds the page to a fresh MyDataContext that supplies the paged
 * order-detail view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SilverlightApplication1
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
            this.DataContext = new MyDataContext();
        }
    }
}
