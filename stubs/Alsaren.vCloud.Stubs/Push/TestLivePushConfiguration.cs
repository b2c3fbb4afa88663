// Stands in for the maker's push library: the separate push settings the self-check's live test uses.
namespace Alsaren.vCloud.Push.Configuration
{
    public class TestLivePushConfiguration : CombineSmartPushConfiguration
    {
        public static new TestLivePushConfiguration Instance { get; } = new TestLivePushConfiguration();

        private TestLivePushConfiguration()
        {
        }
    }
}
