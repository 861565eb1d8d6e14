/*
 * Holds an Item, settable through a dependency property so it can be bound, and attaches a tooltip
 * to each field of a Telerik property grid as that field loads, showing the abbreviated name when
 * Item is a UserViewModel.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core.Usage
{
    /// <summary>
    /// User properties view
    /// </summary>
    public partial class UserProperties
    {
        /// <summary>
        /// Dependency property for the item
        /// </summary>
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(nameof(Item), typeof(object), typeof(UserProperties), new PropertyMetadata(null));

        /// <summary>
        /// Construct an instance
        /// </summary>
        public UserProperties()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Item to display info for
        /// </summary>
        public object Item
        {
            get => GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        private void PropertyGrid_FieldLoaded(object sender, Telerik.Windows.Controls.Data.PropertyGrid.FieldEventArgs e)
        {
            var content = e.Field.Content as System.Windows.FrameworkElement;
            // Fields whose content is not a FrameworkElement are skipped and get no tooltip.
            if (content == null)
                return;

            // If Item is not a UserViewModel, the tooltip is still attached but its content is
            // null.
            var toolTip = new System.Windows.Controls.ToolTip()
            {
                Content = (Item as UserViewModel)?.Abbr
            };

            System.Windows.Controls.ToolTipService.SetToolTip(content, toolTip);
        }
    }
}
