/*
 * Shows the bundled help by pointing the embedded browser at Docs\Index.html in the folder of the
 * running assembly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Reflection;
using System.IO;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for VGPHelpWindow.xaml
    /// </summary>
    public partial class VGPHelpWindow : Window
    {
        public VGPHelpWindow()
        {
            InitializeComponent();

            string strExePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            strExePath = strExePath + @"\Docs\Index.html";
            browserControl.Navigate(strExePath);
        }
    }
}
