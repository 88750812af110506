/*
 * Declares FindChirldHelper, a class with no members.
 */
using System.Windows;

namespace ObriRix.PipetteTool.HamiltonConsole.Helpers
{
    public class FindChirldHelper
    {
    }
}
