/*
 * Keeps a vehicle function code and its display text in step. Assigning FunctionId immediately
 * looks the code up in a shared static sorted list and stores the result in FunctionString. Codes
 * the list covers get their own text, and any higher code gets the unknown text. A new instance
 * has FunctionId 0 and a null FunctionString until the setter runs, since the constructor assigns
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Entities
{
    /// <summary>
    /// This is a built-in vehicle function number type and description.
    /// See SAE J1939-17, Table 21.
    /// </summary>
	public class VehicleFunction
	{
		/// <summary>
		/// Backing field changed only through the FunctionId setter, which also refreshes
		/// FunctionString each time.
		/// </summary>
		private byte functionId;

		public byte FunctionId
		{
			get
			{
				return functionId;
			}
			
			set
			{
				functionId = value;
				// The check relies on the keys running without gaps from 0 to Count − 1. With 79
				// entries, code 78 is found and any code from 79 to 255 gets the unknown text. A
				// gap in the keys would let an in-range code reach the indexer below and throw
				// KeyNotFoundException.
				if (functionId >= functionStringList.Count)
				{
					FunctionString = Strings.STR_VEHICLE_FUNCTION_UNKNOWN;
				}
				else
				{
					// SortedList's indexer looks up by key, not by position, so value 5 returns
					// the text stored under key 5.
					FunctionString = functionStringList[value];
				}
			}
		}

		/// <summary>
		/// Written only by the FunctionId setter; readers see null until a code has been assigned.
		/// </summary>
		public string FunctionString { get; private set; }
		
		public VehicleFunction ()
		{
		}

		/// <summary>
		/// Static, so every instance shares one list built at type initialisation. Keys 0–78 are
		/// contiguous, which the Count check in the setter depends on.
		/// </summary>
		private static SortedList<byte, string> functionStringList = new SortedList<byte, string>
		{
			{ 0, Strings.STR_VEHICLE_FUNCTION_0 },
			{ 1, Strings.STR_VEHICLE_FUNCTION_1 },
			{ 2, Strings.STR_VEHICLE_FUNCTION_2 },
			{ 3, Strings.STR_VEHICLE_FUNCTION_3 },
			{ 4, Strings.STR_VEHICLE_FUNCTION_4 },
			{ 5, Strings.STR_VEHICLE_FUNCTION_5 },
			{ 6, Strings.STR_VEHICLE_FUNCTION_6 },
			{ 7, Strings.STR_VEHICLE_FUNCTION_7 },
			{ 8, Strings.STR_VEHICLE_FUNCTION_8 },
			{ 9, Strings.STR_VEHICLE_FUNCTION_9 },
			{ 10, Strings.STR_VEHICLE_FUNCTION_10 },
			{ 11, Strings.STR_VEHICLE_FUNCTION_11 },
			{ 12, Strings.STR_VEHICLE_FUNCTION_12 },
			{ 13, Strings.STR_VEHICLE_FUNCTION_13 },
			{ 14, Strings.STR_VEHICLE_FUNCTION_14 },
			{ 15, Strings.STR_VEHICLE_FUNCTION_15 },
			{ 16, Strings.STR_VEHICLE_FUNCTION_16 },
			{ 17, Strings.STR_VEHICLE_FUNCTION_17 },
			{ 18, Strings.STR_VEHICLE_FUNCTION_18 },
			{ 19, Strings.STR_VEHICLE_FUNCTION_19 },
			{ 20, Strings.STR_VEHICLE_FUNCTION_20 },
			{ 21, Strings.STR_VEHICLE_FUNCTION_21 },
			{ 22, Strings.STR_VEHICLE_FUNCTION_22 },
			{ 23, Strings.STR_VEHICLE_FUNCTION_23 },
			{ 24, Strings.STR_VEHICLE_FUNCTION_24 },
			{ 25, Strings.STR_VEHICLE_FUNCTION_25 },
			{ 26, Strings.STR_VEHICLE_FUNCTION_26 },
			{ 27, Strings.STR_VEHICLE_FUNCTION_27 },
			{ 28, Strings.STR_VEHICLE_FUNCTION_28 },
			{ 29, Strings.STR_VEHICLE_FUNCTION_29 },
			{ 30, Strings.STR_VEHICLE_FUNCTION_30 },
			{ 31, Strings.STR_VEHICLE_FUNCTION_31 },
			{ 32, Strings.STR_VEHICLE_FUNCTION_32 },
			{ 33, Strings.STR_VEHICLE_FUNCTION_33 },
			{ 34, Strings.STR_VEHICLE_FUNCTION_34 },
			{ 35, Strings.STR_VEHICLE_FUNCTION_35 },
			{ 36, Strings.STR_VEHICLE_FUNCTION_36 },
			{ 37, Strings.STR_VEHICLE_FUNCTION_37 },
			{ 38, Strings.STR_VEHICLE_FUNCTION_38 },
			{ 39, Strings.STR_VEHICLE_FUNCTION_39 },
			{ 40, Strings.STR_VEHICLE_FUNCTION_40 },
			{ 41, Strings.STR_VEHICLE_FUNCTION_41 },
			{ 42, Strings.STR_VEHICLE_FUNCTION_42 },
			{ 43, Strings.STR_VEHICLE_FUNCTION_43 },
			{ 44, Strings.STR_VEHICLE_FUNCTION_44 },
			{ 45, Strings.STR_VEHICLE_FUNCTION_45 },
			{ 46, Strings.STR_VEHICLE_FUNCTION_46 },
			{ 47, Strings.STR_VEHICLE_FUNCTION_47 },
			{ 48, Strings.STR_VEHICLE_FUNCTION_48 },
			{ 49, Strings.STR_VEHICLE_FUNCTION_49 },
			{ 50, Strings.STR_VEHICLE_FUNCTION_50 },
			{ 51, Strings.STR_VEHICLE_FUNCTION_51 },
			{ 52, Strings.STR_VEHICLE_FUNCTION_52 },
			{ 53, Strings.STR_VEHICLE_FUNCTION_53 },
			{ 54, Strings.STR_VEHICLE_FUNCTION_54 },
			{ 55, Strings.STR_VEHICLE_FUNCTION_55 },
			{ 56, Strings.STR_VEHICLE_FUNCTION_56 },
			{ 57, Strings.STR_VEHICLE_FUNCTION_57 },
			{ 58, Strings.STR_VEHICLE_FUNCTION_58 },
			{ 59, Strings.STR_VEHICLE_FUNCTION_59 },
			{ 60, Strings.STR_VEHICLE_FUNCTION_60 },
			{ 61, Strings.STR_VEHICLE_FUNCTION_61 },
			{ 62, Strings.STR_VEHICLE_FUNCTION_62 },
			{ 63, Strings.STR_VEHICLE_FUNCTION_63 },
			{ 64, Strings.STR_VEHICLE_FUNCTION_64 },
			{ 65, Strings.STR_VEHICLE_FUNCTION_65 },
			{ 66, Strings.STR_VEHICLE_FUNCTION_66 },
			{ 67, Strings.STR_VEHICLE_FUNCTION_67 },
			{ 68, Strings.STR_VEHICLE_FUNCTION_68 },
			{ 69, Strings.STR_VEHICLE_FUNCTION_69 },
			{ 70, Strings.STR_VEHICLE_FUNCTION_70 },
			{ 71, Strings.STR_VEHICLE_FUNCTION_71 },
			{ 72, Strings.STR_VEHICLE_FUNCTION_72 },
			{ 73, Strings.STR_VEHICLE_FUNCTION_73 },
			{ 74, Strings.STR_VEHICLE_FUNCTION_74 },
			{ 75, Strings.STR_VEHICLE_FUNCTION_75 },
			{ 76, Strings.STR_VEHICLE_FUNCTION_76 },
			{ 77, Strings.STR_VEHICLE_FUNCTION_77 },
			{ 78, Strings.STR_VEHICLE_FUNCTION_78 }
		};
	}
}
