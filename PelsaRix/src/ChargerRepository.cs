/*
 * Charger repository that uses the shared equipment queries and filtering and only changes how a
 * charger is wrapped before it is written.
 */
namespace PelsaRix
{
  [HasWebCallbacks]
  public class ChargerRepository : EquipmentRepository<Charger>
  {
    public ChargerRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, FilterService filter, OrganizationHandlesRepository orgHandles)
        : base(printer, appStateHolder, orgHandles, container, filter) {}

    /// <summary>
    /// When a previous wrapper is passed in, the new charger is put into it, so repeated calls can
    /// share one wrapper instance. A null lastWrapper creates a new one.
    /// </summary>
    public override object WrapRecordForWriting(Charger o, object lastWrapper)
    {
      if (lastWrapper == null)
        return new ChargerRecord.WriteWrapper { Content = o };

      var wrapper = (ChargerRecord.WriteWrapper) lastWrapper;
      wrapper.Content = o;
      return wrapper;
    }
  }
}
