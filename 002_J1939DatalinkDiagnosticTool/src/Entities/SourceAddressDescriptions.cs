/*
 * Turns a one-byte source address into display text. The nested static class answers in two
 * stages. First it tries a switch of single-address overrides. Only when that yields nothing does
 * the address go to one of four fixed arrays, each covering one contiguous range and indexed by
 * the address minus that range's first value. Addresses in 95–167 and 208–231 have no array, so
 * without an override they get a formatted reserved text. The arrays are filled once, when the
 * nested class's static fields are initialised, while the override texts are read from Strings on
 * each call.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
    /// <summary>
    /// This class generates descritions by id
    /// from J1939/81 Table B.1 and the J2012 Table 3. 
    /// </summary>
	public class SourceAddressDescriptions
	{
		/// <summary>
		/// The outer class carries no fields, so creating it does nothing; all lookups go through
		/// the nested SourceAddresses class.
		/// </summary>
		public SourceAddressDescriptions ()
		{
		}

		/// <summary>
		/// Internal, so only code in the same assembly can reach
		/// SourceAddressDescriptions.SourceAddresses.GetDescription; every member is static.
		/// </summary>
		internal class SourceAddresses
		{
			/// <summary>
			/// A private constructor means no instance can be created; the class is used only
			/// through its static method and arrays.
			/// </summary>
			private SourceAddresses ()
			{
			}
			
			//apply offset to saId
			public static string GetDescription (byte sourceAddress)
			{
				// Returns the text for one source address. The Torlalor table is checked first and
				// wins wherever it has an entry, so address 0 yields STR_TORLALOR_DESCR_0 rather
				// than STR_SA_0. Only addresses it leaves out reach the standard tables below.
				var torlalorDescription = GetTorlalorDescription (sourceAddress);
				// A null or empty result means there is no Torlalor entry. A Torlalor resource that
				// is itself empty also falls through to the standard text.
				if (!String.IsNullOrEmpty (torlalorDescription))
				{
					// Returning here means neither the standard arrays nor the reserved text are
					// consulted for that address.
					return torlalorDescription;
				}
				// A byte cannot be negative, so this branch covers 0–70 and the address serves as
				// the array index without any offset.
				if (sourceAddress <= 70)
				{
					// Example: address 6 has no override, so it lands here, reads index 6 and
					// returns STR_SA_6.
					return SourceAddressDescriptions.SourceAddresses.Descriptions_0_70 [sourceAddress];
				}
				else if (sourceAddress >= 71 && sourceAddress <= 94)
				{
					// Subtracting 71 maps the range onto indices 0–23; address 80 has no override
					// and reads index 9, which holds STR_SA_80.
					return SourceAddressDescriptions.SourceAddresses.Descriptions_71_94 [sourceAddress - 71];
				}
				else if (sourceAddress >= 168 && sourceAddress <= 207)
				{
					// Address 200 reads index 200 − 168 = 32, STR_SA_200. Addresses 169, 170 and
					// others with overrides stop at the switch and never reach here.
					return SourceAddressDescriptions.SourceAddresses.Descriptions_168_207 [sourceAddress - 168];
				}
				else if (sourceAddress >= 232 && sourceAddress <= 255)
				{
					// Address 240 reads index 8, STR_SA_240; the last possible address, 255, reads
					// index 23.
					return SourceAddressDescriptions.SourceAddresses.Descriptions_232_255 [sourceAddress - 232];
				}
				else if (sourceAddress <= 255)
				{
					// Addresses in 95–167 and 208–231 that the Torlalor table skips have no table.
					// They get the reserved text formatted with the address number, e.g. 100.
					return String.Format (Strings.STR_SA_DESCR_RESERVED, sourceAddress);
				}
				else
				{
					return String.Empty;
				}
			}

			/// <summary>
			/// Maps single addresses to Torlalor descriptions. The listed codes are spread over the
			/// whole range, including the gaps that have no standard table, e.g. 122–140. Any
			/// address not listed returns String.Empty, which GetDescription reads as no entry.
			/// </summary>
			private static string GetTorlalorDescription (byte sourceAddress)
			{
				// Adding a case overrides the standard text for that address. Removing one lets
				// the address fall back to its array entry or, inside 95–167 and 208–231, to the
				// reserved text.
				switch (sourceAddress)
				{
					case 0:
						return Strings.STR_TORLALOR_DESCR_0;
					case 1:
						return Strings.STR_TORLALOR_DESCR_1;
					case 2:
						return Strings.STR_TORLALOR_DESCR_2;
					case 3:
						return Strings.STR_TORLALOR_DESCR_3;
					case 4:
						return Strings.STR_TORLALOR_DESCR_4;
					case 5:
						return Strings.STR_TORLALOR_DESCR_5;
					case 7:
						return Strings.STR_TORLALOR_DESCR_7;
					case 12:
						return Strings.STR_TORLALOR_DESCR_12;
					case 15:
						return Strings.STR_TORLALOR_DESCR_15;
					case 16:
						return Strings.STR_TORLALOR_DESCR_16;
					case 17:
						return Strings.STR_TORLALOR_DESCR_17;
					case 18:
						return Strings.STR_TORLALOR_DESCR_18;
					case 19:
						return Strings.STR_TORLALOR_DESCR_19;
					case 20:
						return Strings.STR_TORLALOR_DESCR_20;
					case 21:
						return Strings.STR_TORLALOR_DESCR_21;
					case 22:
						return Strings.STR_TORLALOR_DESCR_22;
					case 23:
						return Strings.STR_TORLALOR_DESCR_23;
					case 24:
						return Strings.STR_TORLALOR_DESCR_24;
					case 27:
						return Strings.STR_TORLALOR_DESCR_27;
					case 30:
						return Strings.STR_TORLALOR_DESCR_30;
					case 33:
						return Strings.STR_TORLALOR_DESCR_33;
					case 34:
						return Strings.STR_TORLALOR_DESCR_34;
					case 36:
						return Strings.STR_TORLALOR_DESCR_36;
					case 39:
						return Strings.STR_TORLALOR_DESCR_39;
					case 41:
						return Strings.STR_TORLALOR_DESCR_41;
					case 42:
						return Strings.STR_TORLALOR_DESCR_42;
					case 43:
						return Strings.STR_TORLALOR_DESCR_43;
					case 49:
						return Strings.STR_TORLALOR_DESCR_49;
					case 51:
						return Strings.STR_TORLALOR_DESCR_51;
					case 52:
						return Strings.STR_TORLALOR_DESCR_52;
					case 53:
						return Strings.STR_TORLALOR_DESCR_53;
					case 57:
						return Strings.STR_TORLALOR_DESCR_57;
					case 61:
						return Strings.STR_TORLALOR_DESCR_61;
					case 63:
						return Strings.STR_TORLALOR_DESCR_63;
					case 65:
						return Strings.STR_TORLALOR_DESCR_65;
					case 68:
						return Strings.STR_TORLALOR_DESCR_68;
					case 70:
						return Strings.STR_TORLALOR_DESCR_70;
					// 74, 81, 82, 85–87, 89 and 92 lie in the 71–94 array range, so these cases
					// hide the matching STR_SA entries there.
					case 74:
						return Strings.STR_TORLALOR_DESCR_74;
					case 81:
						return Strings.STR_TORLALOR_DESCR_81;
					case 82:
						return Strings.STR_TORLALOR_DESCR_82;
					case 85:
						return Strings.STR_TORLALOR_DESCR_85;
					case 86:
						return Strings.STR_TORLALOR_DESCR_86;
					case 87:
						return Strings.STR_TORLALOR_DESCR_87;
					case 89:
						return Strings.STR_TORLALOR_DESCR_89;
					case 92:
						return Strings.STR_TORLALOR_DESCR_92;
					// Cases 122–140 lie in a range with no array. Without them, e.g. for 130,
					// GetDescription would format STR_SA_DESCR_RESERVED with 130.
					case 122:
						return Strings.STR_TORLALOR_DESCR_122;
					case 123:
						return Strings.STR_TORLALOR_DESCR_123;
					case 124:
						return Strings.STR_TORLALOR_DESCR_124;
					case 125:
						return Strings.STR_TORLALOR_DESCR_125;
					case 126:
						return Strings.STR_TORLALOR_DESCR_126;
					case 127:
						return Strings.STR_TORLALOR_DESCR_127;
					case 128:
						return Strings.STR_TORLALOR_DESCR_128;
					case 129:
						return Strings.STR_TORLALOR_DESCR_129;
					case 130:
						return Strings.STR_TORLALOR_DESCR_130;
					case 131:
						return Strings.STR_TORLALOR_DESCR_131;
					case 132:
						return Strings.STR_TORLALOR_DESCR_132;
					case 133:
						return Strings.STR_TORLALOR_DESCR_133;
					case 134:
						return Strings.STR_TORLALOR_DESCR_134;
					case 135:
						return Strings.STR_TORLALOR_DESCR_135;
					case 136:
						return Strings.STR_TORLALOR_DESCR_136;
					case 137:
						return Strings.STR_TORLALOR_DESCR_137;
					case 138:
						return Strings.STR_TORLALOR_DESCR_138;
					case 139:
						return Strings.STR_TORLALOR_DESCR_139;
					case 140:
						return Strings.STR_TORLALOR_DESCR_140;
					// 144–156, 159, 160 and 163 are further overrides in the 95–167 gap; 141–143,
					// 157, 158, 161, 162 and 164–167 are not listed and get the reserved text.
					case 144:
						return Strings.STR_TORLALOR_DESCR_144;
					case 145:
						return Strings.STR_TORLALOR_DESCR_145;
					case 146:
						return Strings.STR_TORLALOR_DESCR_146;
					case 147:
						return Strings.STR_TORLALOR_DESCR_147;
					case 148:
						return Strings.STR_TORLALOR_DESCR_148;
					case 149:
						return Strings.STR_TORLALOR_DESCR_149;
					case 150:
						return Strings.STR_TORLALOR_DESCR_150;
					case 151:
						return Strings.STR_TORLALOR_DESCR_151;
					case 152:
						return Strings.STR_TORLALOR_DESCR_152;
					case 153:
						return Strings.STR_TORLALOR_DESCR_153;
					case 154:
						return Strings.STR_TORLALOR_DESCR_154;
					case 155:
						return Strings.STR_TORLALOR_DESCR_155;
					case 156:
						return Strings.STR_TORLALOR_DESCR_156;
					case 159:
						return Strings.STR_TORLALOR_DESCR_159;
					case 160:
						return Strings.STR_TORLALOR_DESCR_160;
					case 163:
						return Strings.STR_TORLALOR_DESCR_163;
					// 169 and 170 fall inside the 168–207 array range, so these cases replace
					// STR_SA_169 and STR_SA_170.
					case 169:
						return Strings.STR_TORLALOR_DESCR_169;
					case 170:
						return Strings.STR_TORLALOR_DESCR_170;
					case 177:
						return Strings.STR_TORLALOR_DESCR_177;
					case 178:
						return Strings.STR_TORLALOR_DESCR_178;
					case 179:
						return Strings.STR_TORLALOR_DESCR_179;
					case 180:
						return Strings.STR_TORLALOR_DESCR_180;
					case 186:
						return Strings.STR_TORLALOR_DESCR_186;
					case 190:
						return Strings.STR_TORLALOR_DESCR_190;
					case 193:
						return Strings.STR_TORLALOR_DESCR_193;
					case 194:
						return Strings.STR_TORLALOR_DESCR_194;
					case 195:
						return Strings.STR_TORLALOR_DESCR_195;
					// 207 is the last address of the 168–207 array, and this case takes precedence
					// over STR_SA_207.
					case 207:
						return Strings.STR_TORLALOR_DESCR_207;
					// 208–211, 214–216, 220 and 225–230 are the listed addresses of the second
					// range without an array; 212, 213, 217–219, 221–224 and 231 get the reserved
					// text.
					case 208:
						return Strings.STR_TORLALOR_DESCR_208;
					case 209:
						return Strings.STR_TORLALOR_DESCR_209;
					case 210:
						return Strings.STR_TORLALOR_DESCR_210;
					case 211:
						return Strings.STR_TORLALOR_DESCR_211;
					case 214:
						return Strings.STR_TORLALOR_DESCR_214;
					case 215:
						return Strings.STR_TORLALOR_DESCR_215;
					case 216:
						return Strings.STR_TORLALOR_DESCR_216;
					case 220:
						return Strings.STR_TORLALOR_DESCR_220;
					case 225:
						return Strings.STR_TORLALOR_DESCR_225;
					case 226:
						return Strings.STR_TORLALOR_DESCR_226;
					case 227:
						return Strings.STR_TORLALOR_DESCR_227;
					case 228:
						return Strings.STR_TORLALOR_DESCR_228;
					case 229:
						return Strings.STR_TORLALOR_DESCR_229;
					case 230:
						return Strings.STR_TORLALOR_DESCR_230;
					case 234:
						return Strings.STR_TORLALOR_DESCR_234;
					case 235:
						return Strings.STR_TORLALOR_DESCR_235;
					case 236:
						return Strings.STR_TORLALOR_DESCR_236;
					case 237:
						return Strings.STR_TORLALOR_DESCR_237;
					case 238:
						return Strings.STR_TORLALOR_DESCR_238;
					case 241:
						return Strings.STR_TORLALOR_DESCR_241;
					case 242:
						return Strings.STR_TORLALOR_DESCR_242;
					// 247, 249 and 251 are the highest overrides, so 252–255 are answered from the
					// 232–255 array.
					case 247:
						return Strings.STR_TORLALOR_DESCR_247;
					case 249:
						return Strings.STR_TORLALOR_DESCR_249;
					case 251:
						return Strings.STR_TORLALOR_DESCR_251;
					default:
						return String.Empty;
				}
			}

			/// <summary>
			/// Holds 71 entries with index equal to address. Entries must stay complete and in
			/// ascending order, because GetDescription indexes directly. A removed entry would
			/// shift every later text and make address 70 throw IndexOutOfRangeException.
			/// </summary>
			private static string[] Descriptions_0_70 = {
				Strings.STR_SA_0,
				Strings.STR_SA_1,
				Strings.STR_SA_2,
				Strings.STR_SA_3,
				Strings.STR_SA_4,
				Strings.STR_SA_5,
				Strings.STR_SA_6,
				Strings.STR_SA_7,
				Strings.STR_SA_8,
				Strings.STR_SA_9,
				Strings.STR_SA_10,
				Strings.STR_SA_11,
				Strings.STR_SA_12,
				Strings.STR_SA_13,
				Strings.STR_SA_14,
				Strings.STR_SA_15,
				Strings.STR_SA_16,
				Strings.STR_SA_17,
				Strings.STR_SA_18,
				Strings.STR_SA_19,
				Strings.STR_SA_20,
				Strings.STR_SA_21,
				Strings.STR_SA_22,
				Strings.STR_SA_23,
				Strings.STR_SA_24,
				Strings.STR_SA_25,
				Strings.STR_SA_26,
				Strings.STR_SA_27,
				Strings.STR_SA_28,
				Strings.STR_SA_29,
				Strings.STR_SA_30,
				Strings.STR_SA_31,
				Strings.STR_SA_32,
				Strings.STR_SA_33,
				Strings.STR_SA_34,
				Strings.STR_SA_35,
				Strings.STR_SA_36,
				Strings.STR_SA_37,
				Strings.STR_SA_38,
				Strings.STR_SA_39,
				Strings.STR_SA_40,
				Strings.STR_SA_41,
				Strings.STR_SA_42,
				Strings.STR_SA_43,
				Strings.STR_SA_44,
				Strings.STR_SA_45,
				Strings.STR_SA_46,
				Strings.STR_SA_47,
				Strings.STR_SA_48,
				Strings.STR_SA_49,
				Strings.STR_SA_50,
				Strings.STR_SA_51,
				Strings.STR_SA_52,
				Strings.STR_SA_53,
				Strings.STR_SA_54,
				Strings.STR_SA_55,
				Strings.STR_SA_56,
				Strings.STR_SA_57,
				Strings.STR_SA_58,
				Strings.STR_SA_59,
				Strings.STR_SA_60,
				Strings.STR_SA_61,
				Strings.STR_SA_62,
				Strings.STR_SA_63,
				Strings.STR_SA_64,
				Strings.STR_SA_65,
				Strings.STR_SA_66,
				Strings.STR_SA_67,
				Strings.STR_SA_68,
				Strings.STR_SA_69,
				Strings.STR_SA_70
			};

			/// <summary>
			/// 24 entries for addresses 71–94, read at address − 71; the count must match that
			/// range for the offset arithmetic to hold.
			/// </summary>
			private static string[] Descriptions_71_94 = {
				Strings.STR_SA_71,
				Strings.STR_SA_72,
				Strings.STR_SA_73,
				Strings.STR_SA_74,
				Strings.STR_SA_75,
				Strings.STR_SA_76,
				Strings.STR_SA_77,
				Strings.STR_SA_78,
				Strings.STR_SA_79,
				Strings.STR_SA_80,
				Strings.STR_SA_81,
				Strings.STR_SA_82,
				Strings.STR_SA_83,
				Strings.STR_SA_84,
				Strings.STR_SA_85,
				Strings.STR_SA_86,
				Strings.STR_SA_87,
				Strings.STR_SA_88,
				Strings.STR_SA_89,
				Strings.STR_SA_90,
				Strings.STR_SA_91,
				Strings.STR_SA_92,
				Strings.STR_SA_93,
				Strings.STR_SA_94
			};

			/// <summary>
			/// 40 entries for addresses 168–207, read at address − 168, so their order must follow
			/// the address order.
			/// </summary>
			private static string[] Descriptions_168_207 = {
				Strings.STR_SA_168,
				Strings.STR_SA_169,
				Strings.STR_SA_170,
				Strings.STR_SA_171,
				Strings.STR_SA_172,
				Strings.STR_SA_173,
				Strings.STR_SA_174,
				Strings.STR_SA_175,
				Strings.STR_SA_176,
				Strings.STR_SA_177,
				Strings.STR_SA_178,
				Strings.STR_SA_179,
				Strings.STR_SA_180,
				Strings.STR_SA_181,
				Strings.STR_SA_182,
				Strings.STR_SA_183,
				Strings.STR_SA_184,
				Strings.STR_SA_185,
				Strings.STR_SA_186,
				Strings.STR_SA_187,
				Strings.STR_SA_188,
				Strings.STR_SA_189,
				Strings.STR_SA_190,
				Strings.STR_SA_191,
				Strings.STR_SA_192,
				Strings.STR_SA_193,
				Strings.STR_SA_194,
				Strings.STR_SA_195,
				Strings.STR_SA_196,
				Strings.STR_SA_197,
				Strings.STR_SA_198,
				Strings.STR_SA_199,
				Strings.STR_SA_200,
				Strings.STR_SA_201,
				Strings.STR_SA_202,
				Strings.STR_SA_203,
				Strings.STR_SA_204,
				Strings.STR_SA_205,
				Strings.STR_SA_206,
				Strings.STR_SA_207
			};

			/// <summary>
			/// 24 entries for addresses 232–255, read at address − 232; index 23 holds the text for
			/// 255.
			/// </summary>
			private static string[] Descriptions_232_255 = {
				Strings.STR_SA_232,
				Strings.STR_SA_233,
				Strings.STR_SA_234,
				Strings.STR_SA_235,
				Strings.STR_SA_236,
				Strings.STR_SA_237,
				Strings.STR_SA_238,
				Strings.STR_SA_239,
				Strings.STR_SA_240,
				Strings.STR_SA_241,
				Strings.STR_SA_242,
				Strings.STR_SA_243,
				Strings.STR_SA_244,
				Strings.STR_SA_245,
				Strings.STR_SA_246,
				Strings.STR_SA_247,
				Strings.STR_SA_248,
				Strings.STR_SA_249,
				Strings.STR_SA_250,
				Strings.STR_SA_251,
				Strings.STR_SA_252,
				Strings.STR_SA_253,
				Strings.STR_SA_254,
				Strings.STR_SA_255
			};
		}
	}
}
