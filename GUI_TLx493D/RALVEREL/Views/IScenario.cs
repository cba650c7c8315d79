namespace RALVEREL.Views
{
    /// <summary>
    /// A view the content shows: it gets the frames and the parameters, and is told when it is
    /// opened and closed.
    /// </summary>
    public interface IScenario
    {
        void accept_data(object data);

        void accept_parameter(string name, object value);

        void on_open();

        void on_close();
    }
}
