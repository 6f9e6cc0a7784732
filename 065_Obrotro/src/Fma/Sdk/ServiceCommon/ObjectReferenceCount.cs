using System;
using System.Runtime.Serialization;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// A DataContract used to pass references count information
    /// utilized by some FMA services that employ reference counting to help conserve space
    /// and approximating what relationships are most important.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    [Serializable]
    public class ObjectReferenceCount : IEquatable<ObjectReferenceCount>
    {
        /// <summary>
        /// Initializes a new instance of the ObjectReferenceCount class.
        /// </summary>
        /// <param name="source">Object type of object doing the referencing.</param>
        /// <param name="target">Object type of object referenced.</param>
        /// <param name="id">Id of the object referenced.</param>
        /// <param name="count">Number of times is it referenced.</param>
        public ObjectReferenceCount(string source, string target, object id, int count)
        {
            // Source, Target and ObjectId must be non-null because Equals and GetHashCode depend
            // on them; GetHashCode would throw on null.
            if (source == null)
            {
                throw new System.ArgumentNullException("source");
            }

            if (target == null)
            {
                throw new System.ArgumentNullException("target");
            }

            if (id == null)
            {
                throw new System.ArgumentNullException("id");
            }

            this.Source = source;
            this.Target = target;
            // The id is kept only as its string form, so two ids of different types with the same
            // ToString value compare equal.
            this.ObjectId = id.ToString();
            this.Count = count;
        }

        /// <summary>
        /// Gets or sets object type of object doing the referencing.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets object type of object referenced.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Target { get; set; }

        /// <summary>
        /// Gets or sets object ID of the object referenced.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ObjectId { get; set; }

        /// <summary>
        /// Gets or sets count of number of times is it referenced.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Count { get; set; }


        /// <summary>
        /// Compare two ObjectReferenceCount.
        /// </summary>
        /// <param name="obj">object to compare.</param>
        /// <returns>true if two ObjectReferenceCount are same. else return false.</returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as ObjectReferenceCount);
        }

        /// <summary>
        /// Compare two ObjectReferenceCount.
        /// </summary>
        /// <param name="other">object to compare.</param>
        /// <returns>true if two ObjectReferenceCount are same. else return false.</returns>
        public bool Equals(ObjectReferenceCount other)
        {
            // Count takes part in equality, so the same relationship with different counts gives
            // two unequal objects.
            return other != null &&
                   System.String.Equals(this.Source, other.Source) &&
                   System.String.Equals(this.Target, other.Target) &&
                   System.String.Equals(this.ObjectId, other.ObjectId) &&
                   this.Count == other.Count;
        }

        /// <summary>
        /// Generate hashcode for a ObjectReferenceCount object.
        /// </summary>
        /// <returns>Hascode of ObjectReferenceCount object.</returns>
#pragma warning disable S2197 // Most of the objects of this class are used to refer relationships and our use cases need to calculate hash to identify unique objects.
        public override int GetHashCode()
        {
            // The hash covers the settable properties. Changing any of them while the object is a
            // key in a dictionary or set loses the entry. XOR also makes swapped Source and Target
            // hash alike, though Equals still tells them apart.
            return
                Source.GetHashCode() ^
                Target.GetHashCode() ^
                ObjectId.GetHashCode() ^
                Count.GetHashCode();
        }
#pragma warning restore S2197

        /// <summary>
        /// Overriden to string.
        /// </summary>
        /// <returns>string value of ObjectReferenceCount.</returns>
        public override string ToString()
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "RefCount({0}->{1}:{2})={3}",
                Source,
                Target,
                ObjectId,
                Count);
        }
    }
}
