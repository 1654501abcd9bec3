/*
 * Repository for maintenance tasks; its base query adds each task's equipment ResourceType.
 * Lookups for one piece of equipment return incomplete tasks ordered by due date and capped per
 * maintenance type. Schedule-based lookups are passed on to the current organization's task
 * repository.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class MaintenanceTaskRepository : ModelRepository<MaintenanceTask>
  {
    public MaintenanceTaskRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles)
        : base(printer, appStateHolder, orgHandles, container) {}

    OrgMaintenanceTaskRepository currentMaintenanceTaskRepo => (OrgMaintenanceTaskRepository)CurrentOrgModelRepository;

    /// <summary>
    /// The correlated subquery gives a NULL ResourceType when no Equipment row matches the task's
    /// EquipmentId.
    /// </summary>
    public override string FindAllQuery => $@"
					SELECT mt.*,
						(SELECT e.ResourceType FROM Equipment e WHERE e.Id = mt.EquipmentId) AS ResourceType
					FROM MaintenanceTask mt";

    /// <summary>
    /// Reuses a previous wrapper by replacing its task. A new wrapper is created only when
    /// lastWrapper is null.
    /// </summary>
    public override object WrapRecordForWriting(MaintenanceTask o, object lastWrapper)
    {
      if (lastWrapper == null)
        return new MaintenanceTaskRecord.WriteWrapper(o);

      var wrapper = (MaintenanceTaskRecord.WriteWrapper) lastWrapper;
      wrapper.MaintenanceTask = o;
      return wrapper;
    }

    public async Task<IEnumerable<MaintenanceTask>> FindTasksByMaintenanceType(string maintenanceType)
    {
       return await AsyncDb.Query<MaintenanceTask>($@"SELECT * from ({FindAllQuery}) WHERE MaintenanceType = {{0}}", maintenanceType);
    }

    [WebCallback]
    public async Task<IEnumerable<MaintenanceTask>> FindIncompleteTasksForEquipment(string equipmentId)
    {
      var tasks = await AsyncDb.Query<MaintenanceTask>($@"SELECT * from ({FindAllQuery}) WHERE Completed = 0 AND EquipmentId = {{0}} ORDER BY DueDate ASC", equipmentId);

      return LimitedTaskList(tasks);
    }

    /// <summary>
    /// Keeps tasks in input order, at most limit per MaintenanceType. Because the input is sorted
    /// by DueDate, these are the earliest-due tasks. The first task of each type is kept even when
    /// the limit is zero. Example with limit 2 and types A, A, B, A: the result is A, A, B.
    /// </summary>
    IEnumerable<MaintenanceTask> LimitedTaskList(IEnumerable<MaintenanceTask> tasks)
    {
      var result = new List<MaintenanceTask>();
      var typeCounts = new Dictionary<string, int>();
      var limit = BuildTimeConstants.NumberOfTasksPerTypeToShowOnBatteryDetails;

      foreach (var task in tasks)
      {
        if (typeCounts.ContainsKey(task.MaintenanceType))
        {
          if (typeCounts[task.MaintenanceType] < limit)
          {
            typeCounts[task.MaintenanceType] += 1;
            result.Add(task);
          }
        }
        else
        {
          typeCounts.Add(task.MaintenanceType, 1);
          result.Add(task);
        }
      }
      return result;
    }

    public async Task<IEnumerable<MaintenanceTask>> FindIncompleteTasks(string scheduleId, IEnumerable<string> equipmentIds)
    {
      // Puts the single schedule id into a one-element array for the organization repository's
      // overload.
      return await currentMaintenanceTaskRepo.FindIncompleteTasks(equipmentIds, new [] { scheduleId });
    }

    public async Task<IEnumerable<MaintenanceTask>> FindIncompleteTasks(string scheduleId)
    {
      return await currentMaintenanceTaskRepo.FindIncompleteTasks(new [] { scheduleId });
    }
  }
}
