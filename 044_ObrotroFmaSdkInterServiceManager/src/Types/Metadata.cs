namespace Obrotro.Fma.Sdk.InterServiceManager.Types
{
  using System;
  using System.Runtime.Serialization;

  /// <summary>
  ///   The metadata object.
  /// </summary>
  [Serializable]
  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.XDInterServiceTypes")]
  public class Metadata
  {
    /// <summary>Gets or sets the properties.</summary>
    [DataMember]
    public string Property { get; set; }

    /// <summary>Gets or sets the property value.</summary>
    [DataMember]
    public string Value { get; set; }

    /// <summary>
    /// Extra convenience override to use when tracing field info
    /// </summary>
    /// <returns>The property and its value.</returns>
    public override string ToString()
    {
      return this.Property + " = " + this.Value;
    }

    /// <summary>  
    /// Simple Metadata Equality comparison to check if Property is the same for current Metadata and the other provided.  
    /// </summary>  
    public override bool Equals(object obj)
    {
      var other = obj as Metadata;
      if (other != null)
      {
        // Equality uses only Property, so two entries with different values but the same Property
        // are equal, and a set keeps just one of them.
        return other.Property == this.Property;
      }

      // Compares a non-Metadata object by reference, so it is never equal to this instance.
      return base.Equals(obj);
    }

    /// <summary>  
    /// Hash code of property.
    /// </summary>  
    public override int GetHashCode()
    {
      // Throws NullReferenceException when Property is null, while Equals allows two null Property
      // values.
      return this.Property.GetHashCode();
    }
  }
}
