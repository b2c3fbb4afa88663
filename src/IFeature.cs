namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// A feature a logged-in terminal offers through GetFeature.
    /// </summary>
    public interface IFeature
    {
    }
}
