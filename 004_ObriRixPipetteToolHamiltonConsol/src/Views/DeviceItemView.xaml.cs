/*
 * Code-behind for a device settings view that, once initialized, decorates its controls in place.
 * Every RadNumericUpDown found in the visual tree gets a min/max tooltip and two grey range
 * labels, whose visibility follows its ShowButtons value. Every PackIconMaterial with a non-blank
 * Tag gets a tooltip with the description from MainService.Instance.DescrInfoList whose Key equals
 * the tag. The view model comes from DeviceItemVM on a new ViewModelLocator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using Telerik.Windows.Controls;
using Environment = System.Environment;
using Label = Telerik.Windows.Controls.Label;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// DeviceItemView.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceItemView
    {
        public DeviceItemView()
        {
            InitializeComponent();
            DataContext = new ViewModelLocator().DeviceItemVM;
        }

        private void DeviceItemView_OnInitialized(object sender, EventArgs e)
        {
            var rudList = FindChirldHelper.FindVisualChild<RadNumericUpDown>(this);
            #region 范围限制
            foreach (var rud in rudList)
            {
                rud.ToolTip = $"Min: {rud.Minimum}{Environment.NewLine}Max: {rud.Maximum}";

                // Both labels are added to the nearest Grid ancestor and placed in its column 1,
                // bottom-aligned left and right, and are not hit-testable, so clicks reach the box
                // underneath.
                var panel = rud.ParentOfType<Grid>();
                var lblMin = new Label
                {
                    Foreground = new SolidColorBrush(Colors.Gray),
                    IsHitTestVisible = false,
                    Style = null,
                    Content = rud.Minimum,
                    FontSize = 11,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom
                };
                panel.Children.Add(lblMin);
                Grid.SetColumn(lblMin, 1);
                var lblMax = new Label
                {
                    Foreground = new SolidColorBrush(Colors.Gray),
                    IsHitTestVisible = false,
                    Style = null,
                    Content = rud.Maximum,
                    FontSize = 11,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom
                };
                panel.Children.Add(lblMax);
                Grid.SetColumn(lblMax, 1);

                // One binding object, shared by both labels, ties their Visibility to the box's
                // ShowButtons value through InvertedBooleanToVisibilityConverter.
                var binding = new System.Windows.Data.Binding
                {
                    Source = rud,
                    Path = new PropertyPath(RadNumericUpDown.ShowButtonsProperty),
                    Converter = new InvertedBooleanToVisibilityConverter()
                };
                lblMin.SetBinding(VisibilityProperty, binding);
                lblMax.SetBinding(VisibilityProperty, binding);
                // Small ranges step by whole units, e.g. a box with Maximum 8 gets SmallChange 1;
                // other boxes keep their own SmallChange.
                if (rud.Maximum < 10)
                    rud.SmallChange = 1;
            }

            #endregion

            //set tips
            var list = FindChirldHelper.FindVisualChild<PackIconMaterial>(this);
            // Icons with a null or blank Tag, or whose tag has no matching entry or only a blank
            // description, are skipped; the first entry with a matching Key wins.
            foreach (var iconItem in list)
            {
                if (iconItem.Tag == null || string.IsNullOrWhiteSpace(iconItem.Tag.ToString()))
                    continue;
                var tip = MainService.Instance.DescrInfoList.FirstOrDefault(x => x.Key == iconItem.Tag.ToString())?.Descr;
                if (string.IsNullOrWhiteSpace(tip))
                    continue;
                var toolTip = new ToolTip
                {
                    Content = tip,
                    FontSize = 15,
                    HasDropShadow = true
                };
                iconItem.ToolTip = toolTip;
                // The tooltip stays open for 15 seconds, as the value is in milliseconds.
                ToolTipService.SetShowDuration(iconItem, 15 * 1000);
            }
        }
    }
}
