/*
 * Maps Draft table rows, with DataJson parsing and serializing the JSON text kept in
 * DataJsonString.
 */
using System;
using SQLite;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{

	[Table("Draft")]
	public class DraftRecord
	{
		public string EquipmentId { get; set; }
		public string MaintenanceType { get; set; }
		public DateTime MaintenanceTime { get; set; }
		public String State { get; set; }
		public String DataJsonString { get; set; }
	}
 
 	public class Draft : DraftRecord
 	{
 		[Ignore]
 		public JToken DataJson {
			get { return JToken.Parse(DataJsonString); }
			// A null token is stored as the compact text null, so the getter can parse it back.
			set { DataJsonString = (value ?? JValue.CreateNull()).ToString(Newtonsoft.Json.Formatting.None); }
 		}
	}
}
