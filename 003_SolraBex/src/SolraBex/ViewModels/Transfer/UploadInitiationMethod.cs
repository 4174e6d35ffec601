/*
 * Records how an upload was started, by dragging or by a button; None is the default.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum UploadInitiationMethod
    {
        None,
        Dragged,
        Button
    }
}
