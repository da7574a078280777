using System.Windows;

namespace GallaLix.Desktop;

internal static partial class UiSmoke
{
    /// <summary>The first match of FindAll, so the outermost one in depth-first order.</summary>
    private static T Find<T>(DependencyObject parent) where T : DependencyObject => FindAll<T>(parent).First();
}
