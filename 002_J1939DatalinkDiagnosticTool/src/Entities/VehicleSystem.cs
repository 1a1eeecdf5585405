/*
 * Tracks an industry group and a vehicle system id, both optional, and derives a description from
 * the pair. Whichever setter runs while the other already holds a value triggers the lookup, so
 * the description appears once both are set, in either order. The lookup goes through a two-level
 * dictionary keyed first by group, then by system id. It falls back to the unknown text when
 * either key is missing.
 */
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Entities
{
	/// <summary>
    /// Vehicle system industry group id and id-type.
    /// </summary>
	public class VehicleSystem
	{
		/// <summary>
		/// Null until assigned; both fields must have values before any description is computed.
		/// </summary>
		private byte? industryGroupId;
		private byte? vehicleSystemId;

		public byte? IndustryGroupId   
		{
			get
			{
				return industryGroupId;
			}
			set
			{
				industryGroupId = value;
				// Skipped while the system id is still null, so setting the group first leaves
				// VehicleSystemDescription as it was.
				if (VehicleSystemId.HasValue)
				{
					SetVehicleSystemDescription ();
				}
			}
		}

		public byte? VehicleSystemId
		{
			get
			{
				return vehicleSystemId;
			}
			set
			{
				vehicleSystemId = value;
				// Mirrors the check in IndustryGroupId: the second of the two assignments produces
				// the description.
				if (industryGroupId.HasValue)
				{
					SetVehicleSystemDescription ();
				}
			}
		}

		/// <summary>
		/// Null on a new instance, and stays null until both ids have been assigned.
		/// </summary>
		public string VehicleSystemDescription { get; private set; }

		private void SetVehicleSystemDescription ()
		{
			// Both levels are checked before indexing, so a missing group or system id yields the
			// unknown text instead of a KeyNotFoundException. Example: group 2 with id 18 finds
			// the group but not the id.
			if (VehicleSystemStringList.ContainsKey (industryGroupId.Value)
				&& VehicleSystemStringList [industryGroupId.Value].ContainsKey (vehicleSystemId.Value))
			{
				// Example: group 4 with id 25 returns STR_VEHICLE_SYS_4_25.
				VehicleSystemDescription = VehicleSystemStringList [industryGroupId.Value][vehicleSystemId.Value];
			}
			else
			{
				VehicleSystemDescription = Strings.STR_VEHICLE_SYS_UNKNOWN;
			}
		}

		/// <summary>
		/// Instance field, so every VehicleSystem builds its own copy, before the constructor body
		/// or any setter runs. Groups 0–5 are listed; any other group, e.g. 6, gets the unknown
		/// text.
		/// </summary>
		private Dictionary<byte, Dictionary<byte, string>> VehicleSystemStringList = new Dictionary<byte, Dictionary<byte, string>>
		{
            {
				0,
				new Dictionary<byte, string>
				{
					{ 0, Strings.STR_VEHICLE_SYS_0_0 },
					{ 127, Strings.STR_VEHICLE_SYS_0_127 }
				}
			},
			{
				1,
				new Dictionary<byte, string>
				{
					{ 0, Strings.STR_VEHICLE_SYS_1_0 },
					{ 1, Strings.STR_VEHICLE_SYS_1_1 },
					{ 2, Strings.STR_VEHICLE_SYS_1_2 },
					{ 127, Strings.STR_VEHICLE_SYS_1_127 }
				}
			},
			{
				2,
				new Dictionary<byte, string>
				{
					{ 0, Strings.STR_VEHICLE_SYS_2_0 },
					{ 1, Strings.STR_VEHICLE_SYS_2_1 },
					{ 2, Strings.STR_VEHICLE_SYS_2_2 },
					{ 3, Strings.STR_VEHICLE_SYS_2_3 },
					{ 4, Strings.STR_VEHICLE_SYS_2_4 },
					{ 5, Strings.STR_VEHICLE_SYS_2_5 },
					{ 6, Strings.STR_VEHICLE_SYS_2_6 },
					{ 7, Strings.STR_VEHICLE_SYS_2_7 },
					{ 8, Strings.STR_VEHICLE_SYS_2_8 },
					{ 9, Strings.STR_VEHICLE_SYS_2_9 },
					{ 10, Strings.STR_VEHICLE_SYS_2_10 },
					{ 11, Strings.STR_VEHICLE_SYS_2_11 },
					{ 12, Strings.STR_VEHICLE_SYS_2_12 },
					{ 13, Strings.STR_VEHICLE_SYS_2_13 },
					{ 14, Strings.STR_VEHICLE_SYS_2_14 },
					{ 15, Strings.STR_VEHICLE_SYS_2_15 },
					{ 16, Strings.STR_VEHICLE_SYS_2_16 },
					{ 17, Strings.STR_VEHICLE_SYS_2_17 },
					{ 19, Strings.STR_VEHICLE_SYS_2_19 },
					{ 20, Strings.STR_VEHICLE_SYS_2_20 },
					{ 21, Strings.STR_VEHICLE_SYS_2_21 },
					{ 22, Strings.STR_VEHICLE_SYS_2_22 },
					{ 23, Strings.STR_VEHICLE_SYS_2_23 },
					{ 24, Strings.STR_VEHICLE_SYS_2_24 },
					{ 25, Strings.STR_VEHICLE_SYS_2_25 },
					{ 26, Strings.STR_VEHICLE_SYS_2_26 },
					{ 27, Strings.STR_VEHICLE_SYS_2_27 },
					{ 127, Strings.STR_VEHICLE_SYS_2_127 }
				}
			},
			{
				3,
				new Dictionary<byte, string>
				{
					{ 0, Strings.STR_VEHICLE_SYS_3_0 },
					{ 1, Strings.STR_VEHICLE_SYS_3_1 },
					{ 2, Strings.STR_VEHICLE_SYS_3_2 },
					{ 3, Strings.STR_VEHICLE_SYS_3_3 },
					{ 4, Strings.STR_VEHICLE_SYS_3_4 },
					{ 5, Strings.STR_VEHICLE_SYS_3_5 },
					{ 6, Strings.STR_VEHICLE_SYS_3_6 },
					{ 7, Strings.STR_VEHICLE_SYS_3_7 },
					{ 8, Strings.STR_VEHICLE_SYS_3_8 },
					{ 127, Strings.STR_VEHICLE_SYS_3_127 }
				}
			},
			{
				4,
				new Dictionary<byte, string>
				{
					{ 0, Strings.STR_VEHICLE_SYS_4_0 },
					{ 10, Strings.STR_VEHICLE_SYS_4_10 },
					{ 20, Strings.STR_VEHICLE_SYS_4_20 },
					{ 25, Strings.STR_VEHICLE_SYS_4_25 },
					{ 30, Strings.STR_VEHICLE_SYS_4_30 },
					{ 40, Strings.STR_VEHICLE_SYS_4_40 },
					{ 50, Strings.STR_VEHICLE_SYS_4_50 },
					{ 60, Strings.STR_VEHICLE_SYS_4_60 },
					{ 70, Strings.STR_VEHICLE_SYS_4_70 },
					{ 80, Strings.STR_VEHICLE_SYS_4_80 },
					{ 90, Strings.STR_VEHICLE_SYS_4_90 },
					{ 100, Strings.STR_VEHICLE_SYS_4_100 },
					{ 127, Strings.STR_VEHICLE_SYS_4_127 }
				}
			},
			{
				5,
				new Dictionary<byte, string>
				{
					{ 0, Strings.STR_VEHICLE_SYS_5_0 },
					{ 127, Strings.STR_VEHICLE_SYS_5_127 }
				}
			}
		};
	}
	
}
