using System;
namespace PelsaRix
{
	/// <summary>
	/// Value type: copies are independent, so changing a copy's fields leaves the list's item
	/// unchanged.
	/// </summary>
	public struct ScheduleListItem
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
