using SQLite;

namespace PelsaRix
{
  /**
   * The JsonBlob table is simply an indexed lookup table for Id -> Json data for a model.
   * The purpose of a blob table is to make it easier to quickly implement adding new
   * synced tables to the app without a complex migration process or schema bloat.
   * This allows the server to easily add support for new tables and release server
   * side changes with no impact to the client app.
   */
  public class JsonBlob : JsonBlobRecord
  {
    /// <summary>
    /// Needs a parameterless constructor so the database mapper can build rows.
    /// </summary>
    public JsonBlob()
    {
    }
  }
}
