namespace FennoNo.SmartJobManager.Library.ApiModels
{
    /// <summary>
    /// Type of a script question as sent by the server.
    /// </summary>
    public enum QuestionTypes
    {
        None
    }

    /// <summary>
    /// Type of a question field; the server sends it as the number in "type", which
    /// FieldConverter reads to pick the field class.
    /// </summary>
    public enum FieldTypes
    {
        Text,
        List,
        Button,
        Check,
        Dataset,
        Hidden
    }

    /// <summary>
    /// Input kind of a text field.
    /// </summary>
    public enum InputTypes
    {
        Text
    }
}
