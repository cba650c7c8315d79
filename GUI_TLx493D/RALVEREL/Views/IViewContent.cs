namespace RALVEREL.Views
{
    /// <summary>
    /// The content beside the control panel; the controls hand it their parameters by name.
    /// </summary>
    public interface IViewContent
    {
        void accept_parameter(string name, object value);
    }
}
