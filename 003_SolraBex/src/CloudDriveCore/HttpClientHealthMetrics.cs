namespace CloudDriveCore
{
    public enum HttpClientHealthMetrics
    {
        Retries
    }
}
