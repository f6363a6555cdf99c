/*
 * Main page code-behind: the constructor only runs InitializeComponent, which builds the page's
 * XAML-declared controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


using FensaFen.EntityModel;

namespace DevForceSilverlightApp
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
           
        }
    }
}
