namespace Obrotro.Fma.Sdk.InterServiceManager.Types
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Runtime.Serialization;
  using System.Security;

  /// <summary>
  ///   The service instance object.
  /// </summary>
  [Serializable]
  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.XDInterServiceTypes")]
  public class ServiceInstance : IEquatable<ServiceInstance>, IEqualityComparer<ServiceInstance>
  {
    /// <summary>Gets or sets the service group UID.</summary>
    [DataMember]
    public Guid ServiceGroupUid { get; set; }

    /// <summary>Gets or sets the service group name.</summary>
    [DataMember]
    public string ServiceGroupName { get; set; }

    /// <summary>Gets or sets the service instance UID.</summary>
    [DataMember]
    public Guid ServiceInstanceUid { get; set; }

    /// <summary>Gets or sets the service instance type.</summary>
    [DataMember]
    public string ServiceType { get; set; }

    /// <summary>Gets or sets the service instance address.</summary>
    [DataMember]
    public string Address { get; set; }

    /// <summary>Gets or sets the service instance binding.</summary>
    [DataMember]
    public string Binding { get; set; }

    /// <summary>Gets or sets the service instance version.</summary>
    [DataMember]
    public int Version { get; set; }

    /// <summary>Gets or sets the service instance account.</summary>
    [DataMember]
    public string ServiceAccount { get; set; }

    /// <summary>Gets or sets the service instance Sid.</summary>
    [DataMember]
    public string ServiceAccountSid { get; set; }

    /// <summary>Gets or sets the interface type.</summary>
    [DataMember]
    public string InterfaceType { get; set; }

    /// <summary>Gets or sets the metadata of the service instance.</summary>
    [DataMember]
    public Metadata[] Metadata { get; set; }

    /// <summary>
    /// Gets or sets the metadata map.
    /// </summary>
    [DataMember]
    public Dictionary<string, string> MetadataMap { get; set; }

    /// <summary>  
    /// Hash code, the hash code is by the ToString calls of all non trivial info to make up service instance.  
    /// </summary>  
    public override int GetHashCode()
    {
      return this.GetHashCode(this);
    }

    /// <summary>  
    /// Simple Service Instance Equality comparison to check if all members are the same for current ServiceInstance and the other provided.  
    /// </summary>  
    public override bool Equals(object obj)
    {
      var other = obj as ServiceInstance;
      if (other != null)
      {
        return this.Compare(other);
      }

      return false;
    }

    /// <summary>
    /// Simple Equality comparison to check if all members are the same for current ServiceInstance and the other provided.
    /// </summary>
    public bool Equals(ServiceInstance other)
    {
      return this.Equals(this, other);
    }

    /// <summary>
    /// The ToString OverRide that converts to xml representation of the object.
    /// </summary>
    /// <returns>The String representation of this object.</returns>
    public override string ToString()
    {
      return string.Format(  
            CultureInfo.InvariantCulture,  
            "<serviceInstance><serviceGroupName>{0}</serviceGroupName><serviceGroupUid>{1}</serviceGroupUid>" +  
            "<serviceInstanceUid>{2}</serviceInstanceUid><address>{3}</address><binding>{4}</binding>" +  
            "<version>{5}</version><serviceAccount>{6}</serviceAccount>" +  
            "<serviceAccountSid>{7}</serviceAccountSid><interfaceType>{8}</interfaceType></serviceInstance>",  
            this.ServiceGroupName,  
            this.ServiceGroupUid,  
            this.ServiceInstanceUid,  
            this.Address,  
            this.Binding,  
            this.Version,  
            SecurityElement.Escape(this.ServiceAccount),  
            this.ServiceAccountSid,  
            this.InterfaceType);
    }

    /// <summary>  
    /// Simple Service Instance Equality comparison to check if all members are the same for current ServiceInstance and the other provided.  
    /// </summary>  
    /// <param name="other">Other instance</param>  
    /// <returns>if equivalent</returns>  
    private bool Compare(ServiceInstance other)
    {
      return this.Equals(this, other);
    }

    /// <summary>
    /// Give a string representation of everything in the ServiceInstance.
    /// </summary>
    /// <returns>The string to trace out.</returns>
    public string Trace()
    {
      return string.Format(
            CultureInfo.InvariantCulture,
            "ServiceGroupName:'{0}' ServiceGroupUid:{1} ServiceInstanceUid:{2} Address:'{3}' Binding:{4} " +
            "Version:{5} ServiceAccount:'{6}' ServiceAccountSid:{7} InterfaceType:{8}",
            this.ServiceGroupName,
            this.ServiceGroupUid,
            this.ServiceInstanceUid,
            this.Address,
            this.Binding,
            this.Version,
            this.ServiceAccount,
            this.ServiceAccountSid,
            this.InterfaceType);
    }

    /// <summary>  
    /// Compare two ServiceInstance  
    /// </summary>  
    /// <param name="x">First instance</param>  
    /// <param name="y">Second instance</param>  
    /// <returns>if match</returns>  
    public bool Equals(ServiceInstance x, ServiceInstance y)
    {
      if (x == null)
      {
        return y == null;
      }

      if (y == null)
      {
        return false;
      }

      // Every string field is compared trimmed and ignoring case, and a null field equals only
      // another null. Metadata and MetadataMap do not take part in equality.
      if (String.Compare(x.Address?.Trim(), y.Address?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
      {
        if (String.Compare(x.Binding?.Trim(), y.Binding?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
        {
          if (String.Compare(x.InterfaceType?.Trim(), y.InterfaceType?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
          {
            if (String.Compare(x.ServiceAccount?.Trim(), y.ServiceAccount?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
            {
              if (String.Compare(x.ServiceAccountSid?.Trim(), y.ServiceAccountSid?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
              {
                if (String.Compare(x.ServiceGroupName?.Trim(), y.ServiceGroupName?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
                {
                  if ((x.ServiceGroupUid == y.ServiceGroupUid) && (x.ServiceInstanceUid == y.ServiceInstanceUid))
                  {
                    if (String.Compare(x.ServiceType?.Trim(), y.ServiceType?.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                      return (x.Version == y.Version);
                    }
                  }
                }
              }
            }
          }
        }
      }

      return false;
    }

    /// <summary>  
    /// Combine the trimmed field values to compute HashCode.  
    /// </summary>  
    /// <param name="obj">A service instance</param>  
    /// <returns>Hash Code</returns>  
    public int GetHashCode(ServiceInstance obj)
    {
      // The hash comes from the trimmed, upper-cased field values, so equal instances that differ
      // only in case or surrounding whitespace still hash the same.
      return string.Join(
            "\n",
            new object[]
            {
              obj.ServiceGroupName?.Trim(),
              obj.ServiceGroupUid,
              obj.ServiceInstanceUid,
              obj.Address?.Trim(),
              obj.Binding?.Trim(),
              obj.Version,
              obj.ServiceAccount?.Trim(),
              obj.ServiceAccountSid?.Trim(),
              obj.InterfaceType?.Trim(),
              obj.ServiceType?.Trim()
            }).ToUpperInvariant().GetHashCode();
    }
  }
}
