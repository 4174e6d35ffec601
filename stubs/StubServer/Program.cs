// Replacement for the cloud service (placeholder until the server is written).
public static class Program
{
    public static void Main(string[] args)
    {
    }
}
