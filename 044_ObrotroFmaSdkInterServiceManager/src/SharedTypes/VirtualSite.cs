namespace Obrotro.Fma.Sdk.InterServiceManager.SharedTypes
{
  using System;
  using System.Globalization;
  using System.Runtime.Serialization;

  /// <summary>
  /// Edge server object.
  /// </summary>
  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.XDInterServiceTypes")]
  public class EdgeServer
  {
    /// <summary>
    /// Gets or sets the Machine Address
    /// </summary>
    [DataMember]
    public string MachineAddress { get; set; }

    /// <summary>
    /// Gets or sets the Uuid
    /// </summary>
    [DataMember]
    public Guid Uuid { get; set; }

    /// <summary>
    /// Gets or sets the Sid
    /// </summary>
    [DataMember]
    public string Sid { get; set; }

    /// <summary>
    /// Gets or sets the Zone Uid
    /// </summary>
    [DataMember]
    public Guid ZoneUid { get; set; }

    /// <summary>
    /// Convert to string, for tracing
    /// </summary>
    /// <returns>The string to trace out.</returns>
    public string Trace()
    {
      // Uses the invariant culture so that the trace text does not vary with the machine's locale.
      return string.Format(
          CultureInfo.InvariantCulture,
          "EdgeServer: MachineAddress:'{0}' Uuid:{1} Sid:{2} ZoneUid:'{3}'",
          this.MachineAddress,
          this.Uuid,
          this.Sid,
          this.ZoneUid);
    }
  }

  /// <summary>
  /// Zone object.
  /// </summary>
  [DataContract]
  public class Zone
  {
    /// <summary>
    /// Gets or sets the Zone UID.
    /// </summary>
    [DataMember]
    public Guid Uid { get; set; }

    /// <summary>
    /// Gets or sets the Zone Name.
    /// </summary>
    [DataMember]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is primary zone.
    /// </summary>
    [DataMember]
    public bool IsPrimary { get; set; }

    /// <summary>
    /// The list of controller system identifiers.
    /// </summary>
    [DataMember]
    public string[] ControllerSids { get; set; }

    /// <summary>
    /// Gets or sets the external unique ID of this zone.
    /// </summary>
    [DataMember]
    public Guid? ExternalUid { get; set; }
  }
}
