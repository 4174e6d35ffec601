namespace Platform.Storage
{
    /// <summary>
    /// Values go in as strings and come back typed as object.
    /// </summary>
    public interface IDataStore
    {
        object GetValue(string key);
        void SetValue(string key, string value);
    }
}
