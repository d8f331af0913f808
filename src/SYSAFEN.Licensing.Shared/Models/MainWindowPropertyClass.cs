namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// Class with window properties for the main window.
    /// This can be used to set the correct window bounds.
    /// </summary>
    public class MainWindowPropertyClass
    {
        /// <summary>
        /// The window's left bound
        /// </summary>
        public double left { get; set; }
        /// <summary>
        /// The window's top bound
        /// </summary>
        public double top { get; set; }
        /// <summary>
        /// The window's width
        /// </summary>
        public double width { get; set; }
        /// <summary>
        /// The window's height
        /// </summary>
        public double height { get; set; }
    }
}
