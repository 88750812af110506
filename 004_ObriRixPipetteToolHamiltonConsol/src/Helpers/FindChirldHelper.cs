/*
 * Finds the visual descendants of a given type, depth first.
 */
using System.Windows;
using System.Windows.Media;

namespace ObriRix.PipetteTool.HamiltonConsole.Helpers
{
    public class FindChirldHelper
    {
        public static IEnumerable<T> FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T item)
                    yield return item;
                foreach (var descendant in FindVisualChild<T>(child))
                    yield return descendant;
            }
        }
    }
}
