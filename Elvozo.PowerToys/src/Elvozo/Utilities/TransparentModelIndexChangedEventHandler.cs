namespace Elvozo.Utilities
{
    /// <summary>
    /// TransparentModelIndexChangedEventHandler
    /// </summary>
    /// <param name="sender">Sender</param>
    /// <param name="e">TransparentModelIndexChangedEventArgs</param>
    public delegate void TransparentModelIndexChangedEventHandler(object sender, TransparentModelIndexChangedEventArgs e);
}
