using System;
namespace PelsaRix
{
	/// <summary>
	/// A class, as sqlite-net sets the columns of a query row through setter delegates that a struct
	/// cannot bind.
	/// </summary>
	public class ScheduleListItem
  {
    public string Id { get; set; }
    public string MaintenanceType { get; set; }
    public string Name { get; set; }
    public int? EquipmentCount { get; set; }
    public string Identifier { get; set; }
    public DateTime? NextDueDate { get; set; }

    public string LocationDesc { get; set; }
    public string SubLocation1Desc { get; set; }
    public string SubLocation2Desc { get; set; }
  }

}
