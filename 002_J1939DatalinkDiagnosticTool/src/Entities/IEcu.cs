using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
  public delegate void ModulesUpdatedEventHandler(Object sender, ModulesUpdatedEventArgs e);

  /// <summary>
  /// A control module on the bus, keyed by source address and channel, with message timing and
  /// address claim tracking.
  /// </summary>
  public interface IEcu
  {
    /// <summary>
    /// The maximum numver of ms this module transitted between messages
    /// </summary>
    double MaxMessageTimeoutLengthInMs { get; set; }

    /// <summary>
    /// As time stamps are tracked per channel, use the channel to weight it so we have a unique time stamp
    /// </summary>
    int VendorTimestampWeight { get; set; }
    
    /// <summary>
    /// Keeps track of the details for each module ID
    /// </summary>
    bool? DetailsShown { get; set; }

    /// <summary>
    /// Each module id has a unique source address
    /// </summary>
    uint SourceAddress { get; set; }
    /// <summary>
    /// formatted combination description of AAAANNNNVVVV, found in the Application Source Address. AA=Application Label, NNNN=Name to protect, VVVV=Supplier Identification. Separated by dashes
    /// </summary>
    string ModuleDescription { get; set; }

    /// <summary>
    /// Channel the module is associated with
    /// </summary>
    uint Channel { get; set; }

    /// <summary>
    /// Module's parameter identification
    /// </summary>
    CanBusName NAME { get; set; }

    /// <summary>
    /// Most recent time the module reported something
    /// </summary>
    UInt64 LastMessageTimeStampInMs { get; set; }

    /// <summary>
    /// A local time stamp we track of the last time this module reported something
    /// </summary>
    UInt64 CurrentMessageTimeStampInMs { get; set; }

    /// <summary>
    /// Difference between the module sent time stamp and what the last time stamp that was registered for that module
    /// </summary>
    UInt64 MessageTimeStampDelta { get; }

    /// <summary>
    /// Largest message gap seen for this module; LongestDeltaTimeStamp records when it occurred.
    /// </summary>
    UInt64 LongestMessageTimeStampDelta { get; }

    /// <summary>
    /// Date and time associated with a detlta value
    /// </summary>
    string LongestDeltaTimeStamp { get; }

    /// <summary>
    /// Most recent system time the message came in
    /// </summary>
    Int64 CurrentSystemDateTimeTicks { get; set; }

    /// <summary>
    /// Most recent time the module reported something
    /// </summary>
    string CurrentFormattedMessageTimeStamp { get; }

    /// <summary>
    /// Formatted form of LastMessageTimeStampInMs, the previous report time used for the delta.
    /// </summary>
    string LastFormattedMessageTimeStamp { get; }

    /// <summary>
    /// First time the module sent a PGN 60928, in ms
    /// </summary>
    UInt64 ClaimAddressFirstTimestampInMs { get; set; }

    /// <summary>
    /// Formatted string of the above, for displaying
    /// </summary>
    string ClaimAddressFormattedMessageFirstTimestamp { get; }

    /// <summary>
    /// Most recent time the module set PGN 60928, in ms
    /// </summary>
    UInt64 ClaimAddressCurrentMessageTimestampInMs { get; set; }

    /// <summary>
    /// Formatted string of the above, for displaying
    /// </summary>
    string ClaimAddressCurrentFormattedMessageTimestamp { get; }

    /// <summary>
    /// Difference of the above two timestamps, in each
    /// </summary>
    double ClaimAddressMessageTimestampDeltaInSeconds { get; }

    /// <summary>
    /// Checks to see if the vehicle is communicating
    /// </summary>
    bool IsCommunicating { get; }

    /// <summary>
    /// Statistics need to be cleared before being requested from device
    /// </summary>
    void ResetStatistics();

    /// <summary>
    /// The module can start transmitting again, so clear the address claim timestamps
    /// </summary>
    void ClearAddressClaim();

    /// <summary>
    /// Updated flag
    /// </summary>
    bool UpdateNeeded { get; }

    /// <summary>
    /// Address claim message has been updated
    /// </summary>
    bool ClaimAddressUpdated { get; set; }
  }
}
