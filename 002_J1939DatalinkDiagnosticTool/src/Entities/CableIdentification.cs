namespace J1939DatalinkDiagnosticTool.Entities
{
    public class CableIdentification
    {
        #region Properties

        /// <summary>
        /// unsigned short bits[NBR_BITS_aST]
        /// NBR_BITS_aST =16
        /// </summary>
        public ushort StructId { get; set; }

        private uint modelNumber = 0;
        /// <summary>
        /// unsigned long int bits[NBR_BITS_sT]
        /// NBR_BITS_ST =32
        /// Barcode
        /// xxxx xx yyyy yyyy yyyy yyyy yyyydddd
        /// ^      ^^   ^            ^        ^                   
        /// |      ||   |            |    Configuration Code
        /// |      ||   |          Product Family
        /// |      ||Product Revision
        /// |   Model Extension
        /// Model
        /// </summary>
        public uint ModelNumber
        {
            get { return modelNumber; }
            set
            {
                // Stored before Family() runs, because Family() reads ModelNumber back; otherwise
                // the family would come from the previous value.
                modelNumber = value;
                if (SupportedProtocols == null)
                {
                    SupportedProtocols = new CableProtocols();
                }

                // Family() clears bits 8 to 15, so 0x12345678 gives 0x12340078.
                SupportedProtocols.CableFamily = Family();
            }
        }
       
        /// <summary>
        /// unsigned long int bits[NBR_BITS_sT]
        /// NBR_BITS_ST =32
        /// </summary>
        public uint ProgramDate { get; set; }

        /// <summary>
        /// unsigned long int bits[NBR_BITS_sT]
        /// NBR_BITS_ST =32
        /// </summary>
        public uint Checksum { get; set; }

        public CableProtocols SupportedProtocols { get; private set; }

        #endregion Properties

        #region Methods

        public CableIdentification()
        {
            Reset();
        }

        /// <summary>
        /// Takes a model number and returns the family number of the cable.
        /// xxxx xx yyyy yyyy yyyy yyyy yyyydddd
        /// ^      ^^   ^            ^        ^                   
        /// |      ||   |            |    Configuration Code
        /// |      ||   |          Product Family
        /// |      ||Product Revision
        /// |   Model Extension
        /// Model
        /// </summary>
        /// <returns></returns>
        public uint Family()
        {
            //Masking with 0xFFFFF0FF and 0xFFFF0FFF zeros out bits 15 to 8.
            return (ModelNumber & CableModels.CableLengthMask
                      & CableModels.YearDateMask);
        }

        /// <summary>
        /// An all-ones model number (0xFFFFFFFF) marks the record invalid; the zero left by Reset
        /// still passes.
        /// </summary>
        public bool IsValid()
        {
            return (ModelNumber != CableModels.InvalidCable);
        }

        /// <summary>
        /// Set all members to zero
        /// </summary>
        public void Reset()
        {
            StructId = 0;
            // This goes through the setter, so it also creates SupportedProtocols and sets its
            // family to 0.
            ModelNumber = 0;
            ProgramDate = 0;
            Checksum = 0;
        }
        #endregion Methods
    }
}
