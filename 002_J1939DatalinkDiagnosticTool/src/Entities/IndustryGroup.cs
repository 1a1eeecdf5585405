/*
 * Keeps an industry group id together with its description, which is recomputed on every
 * assignment to GroupId, so Description stays null until GroupId is first set.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
    public class IndustryGroup
    {
        private static string[] Descriptions = { Strings.STR_IG_1, Strings.STR_IG_2, Strings.STR_IG_3,
            Strings.STR_IG_4, Strings.STR_IG_5, Strings.STR_IG_6, Strings.STR_IG_7, Strings.STR_IG_8 };

        public byte GroupId
        {
            get { return groupId; }
            set
            {
                // The description is looked up before the field is stored; the getter returns only
                // the stored field.
                Description = GetDescription(value);
                groupId = value;
            }
        }

        public string Description { get; private set; }

        byte groupId = 0xFF;

        
        public IndustryGroup()
        {
        }

        static string GetDescription(byte industryGroupId)
        {
            // With eight entries, ids 0 to 7 index the table, while 8 or more, such as 8 > 7, get
            // formatted text carrying the number.
            if (industryGroupId > Descriptions.Length - 1)
            {
                return String.Format("Uknonwn Idustry Group: {0}", industryGroupId);
            }
            return Descriptions[industryGroupId];
        }
    }
}
