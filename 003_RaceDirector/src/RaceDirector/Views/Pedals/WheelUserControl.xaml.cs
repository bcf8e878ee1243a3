/*
 * Declares a user control whose only state in code is a ControlStyle dependency property that
 * defaults to ControlStyle.Support; the rest of the control comes from its XAML.
 */
using RaceDirector.Hardware;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Windows.Shapes;
using Newtonsoft.Json.Linq;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace RaceDirector.Views.Pedals
{
    /// <summary>
    /// Interaction logic for WheelUserControl.xaml
    /// </summary>
    public partial class WheelUserControl : UserControl
    {
        public static readonly DependencyProperty ControlStyleProperty = DependencyProperty.Register("ControlStyle", typeof(ControlStyle), typeof(WheelUserControl), new PropertyMetadata(ControlStyle.Support));

        /// <summary>
        /// Internal wrapper over the public dependency property. Bindings and XAML set the value
        /// through SetValue directly, so logic added here would not run for them.
        /// </summary>
        internal ControlStyle ControlStyle
        {
            get
            {
                return (ControlStyle)GetValue(ControlStyleProperty);
            }
            set
            {
                SetValue(ControlStyleProperty, value);
            }
        }

        public WheelUserControl()
        {
            InitializeComponent();
        }
    }
}
