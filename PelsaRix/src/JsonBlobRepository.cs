/*
 * Repository for JsonBlob records. It adds nothing to the shared base except a query that selects
 * every row of the JsonBlob table.
 */
namespace PelsaRix
{
  [HasWebCallbacks]
  public class JsonBlobRepository : ModelRepository<JsonBlob>
  {
    public JsonBlobRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles)
      : base(printer, appStateHolder, orgHandles, container) {}

    public override string FindAllQuery => "SELECT * FROM JsonBlob";
  }
}
