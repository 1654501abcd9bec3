using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
  /**
   * The JsonBlob table is simply an indexed lookup table for Id -> Json data for a model.
   * The purpose of a blob table is to make it easier to quickly implement adding new
   * synced tables to the app without a complex migration process or schema bloat.
   * This allows the server to easily add support for new tables and release server
   * side changes with no impact to the client app.
   */
  [Table("JsonBlob")]
  public class JsonBlobRecord : IRecordType
  {
    /// <summary>
    /// The key is the model record's Id. Json holds that model's serialized data.
    /// </summary>
    [PrimaryKey]
    public string Id { get; set; }
    public string Json { get; set; }
  }
}
