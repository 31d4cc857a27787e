/*
 * Context-menu item for choosing layer transparency. Each clicked sub-item's Tag is parsed as an
 * integer and passed to the command bound through CommandOnTransparencyChanged. A Transparency
 * dependency property, defaulting to -1, is also registered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGISForCad.Services;

namespace ArcGISForCad.UI.MapLayers.Controls
{
    public partial class TransparencyContextMenuItem
    {
        public ICommand CommandOnTransparencyChanged
        {
            get { return (ICommand)GetValue(CommandOnTransparencyChangedProperty); }
            set { SetValue(CommandOnTransparencyChangedProperty, value); }
        }

        public static readonly DependencyProperty CommandOnTransparencyChangedProperty
            = DependencyProperty.Register("CommandOnTransparencyChanged", typeof(ICommand),
                typeof(TransparencyContextMenuItem), new PropertyMetadata(default(ICommand)));

        /// <summary>
        /// Has no CLR wrapper, so it is reached only through GetValue, SetValue or bindings.
        /// </summary>
        public static readonly DependencyProperty TransparencyProperty
            = DependencyProperty.Register("Transparency", typeof(int),
                typeof(TransparencyContextMenuItem), new PropertyMetadata(-1));

        public TransparencyContextMenuItem()
        {
            InitializeComponent();
        }

        private void MenuItem_OnClicked(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            if (item == null)
            {
                return;
            }

            // Tag must hold the text of an integer: a Tag of "50" executes the command with 50. A
            // null Tag or non-numeric text throws.
            this.CommandOnTransparencyChanged?.Execute(int.Parse(item.Tag.ToString()));
        }
    }
}
