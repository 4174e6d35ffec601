// Stand-in for the sign-in library under its other name, RalneNor.Map: each interface is the Amazon.Auth.Map one.
namespace RalneNor.Map
{
    public interface ILocalization : Amazon.Auth.Map.ILocalization
    {
    }

    public interface ILogger : Amazon.Auth.Map.ILogger
    {
    }

    public interface IDomainProvider : Amazon.Auth.Map.IDomainProvider
    {
    }
}
