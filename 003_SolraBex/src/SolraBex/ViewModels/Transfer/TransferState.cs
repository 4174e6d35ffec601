namespace SolraBex.ViewModels.Transfer
{
    /// <summary>
    /// Possible states for the current transfer to be in
    /// </summary>
    public enum TransferState
    {
        Idle,
        Running,
        Paused,
        Completed,
        Cancelled,
        Errored,
    }
}
