/*
 * Stand-in for MahApps.Metro.IconPacks (not served by any registry here): the icon control the
 * console looks up by its Tag to attach tool tips. It draws nothing.
 */
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    public class PackIconMaterial : Control
    {
    }
}
