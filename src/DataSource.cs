/*
 * Holds the identifier and name fields of one data source record.
 */
namespace ReaderUtils
{
    public class DataSource
    {
        public int Id { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }
        public string CustomId { get; set; }
    }

}
