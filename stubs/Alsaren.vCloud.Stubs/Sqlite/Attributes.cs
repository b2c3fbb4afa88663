// Stands in for the SQLite.Net-PCL attributes, on top of sqlite-net-pcl's own.
namespace SQLite.Net.Attributes
{
    public class PrimaryKeyAttribute : SQLite.PrimaryKeyAttribute
    {
    }

    public class IgnoreAttribute : SQLite.IgnoreAttribute
    {
    }
}
