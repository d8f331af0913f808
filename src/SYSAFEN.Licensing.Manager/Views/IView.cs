namespace SYSAFEN.Licensing.Manager.Views
{
    /// <summary>
    /// Marks a window or control as one of the Manager's views.
    /// </summary>
    public interface IView
    {
    }
}
