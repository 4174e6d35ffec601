/*
 * Lists the service operations as enum members with implicit values counting from 0 in declared
 * order. Adding a member anywhere but the end changes the number of every member after it, which
 * matters wherever these values are stored or compared as integers.
 */
namespace SolraBex.Diagnostics.Metrics
{
    public enum ServiceCallName
    {
        ADCompleteFileUploadById,
        ADCreateAccount,
        ADCreateByPath,
        ADGetAccountDetails,
        ADGetDownloadUrlByPath,
        ADGetEndpointRequest,
        ADGetUploadUrlById,
        ADListByPath,
        AddChild,
        AddProperty,
        BulkPurge,
        Deregister,
        DownloadNodeContent,
        GetAccessToken,
        GetAccountInfo,
        GetAvailableBenefits,
        GetSplash,
        GetChanges,
        GetEndpoint,
        GetNode,
        GetProperty,
        GetQuota,
        GetRootNode,
        GetUsage,
        ListChildren,
        ListNodes,
        ListProperties,
        ListTrash,
        PostNode,
        PurgeNode,
        PurgeProperty,
        PutNode,
        RegisterDevice,
        RemoveChild,
        Restore,
        SetupAccount,
        Trash,
        UpdateNode
    }
}
