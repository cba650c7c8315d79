// Stands in for the LiveCharts chart library (namespace LiveCharts.Defaults). The views only name
// this namespace in a using line; it draws nothing and holds no public type.
namespace LiveCharts.Defaults
{
    /// <summary>
    /// Lets the namespace exist for the views' using line.
    /// </summary>
    internal static class NamespaceHolder
    {
    }
}
