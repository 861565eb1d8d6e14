// Stand-in for Telerik UI for WPF's docking layout parts (Telerik.Windows.Controls,
// Telerik.Windows.Controls.Docking): the split containers and pane groups that hold RadDocking's panes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows.Controls
{
    /// <summary>Holds pane groups side by side, docked in its <see cref="RadDocking"/> on the side <see cref="InitialPosition"/> names.</summary>
    public class RadSplitContainer : ItemsControl
    {
        static RadSplitContainer()
        {
            var panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.RowsProperty, 1);
            var template = new ItemsPanelTemplate(panel);
            template.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(RadSplitContainer), new FrameworkPropertyMetadata(template));
        }

        public DockState InitialPosition
        {
            get => DockPanel.GetDock(this) switch
            {
                Dock.Left => DockState.DockedLeft,
                Dock.Top => DockState.DockedTop,
                Dock.Bottom => DockState.DockedBottom,
                _ => DockState.DockedRight,
            };
            set => DockPanel.SetDock(this, value switch
            {
                DockState.DockedLeft => Dock.Left,
                DockState.DockedTop => Dock.Top,
                DockState.DockedBottom => Dock.Bottom,
                _ => Dock.Right,
            });
        }
    }

    /// <summary>Holds panes, each filling it (the program puts one pane in each group).</summary>
    public class RadPaneGroup : ItemsControl
    {
        static RadPaneGroup()
        {
            var template = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
            template.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(RadPaneGroup), new FrameworkPropertyMetadata(template));
        }
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public enum DockState
    {
        DockedLeft,
        DockedBottom,
        DockedRight,
        DockedTop,
        FloatingDockable,
        FloatingOnly,
    }
}
