// Stands in for the SQLite.Net-PCL platform abstraction: sqlite-net-pcl brings its own native SQLite, so a platform only names itself.
namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
    }

    public class SQLitePlatformGeneric : ISQLitePlatform
    {
    }
}
