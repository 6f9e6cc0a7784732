/*
 * Compares original and updated values one pair at a time and returns the updated value only when
 * it differs, or null otherwise. Changed becomes true on the first difference and nothing here
 * resets it, so one tracker sums up a whole batch of comparisons. The AndSet overloads also pass
 * the new value to a setter callback before marking the change.
 */
using System;

namespace Obrotro.Console.Common
{
    public class ChangeTracker
    {
        public ChangeTracker()
        {
            this.Changed = false;
        }

        public bool Changed { get; private set; }

        public Nullable<T> NewValueIfDifferent<T>(T originalProperty, T updateProperty)
            where T : struct
        {
            // Uses the struct's value equality: original 5 and update 5 return null, while 5 and 7
            // return 7.
            if (originalProperty.Equals(updateProperty))
            {
                return null;
            }

            this.Changed = true;
            return updateProperty;
        }

        public Nullable<T> NewValueIfDifferentAndSet<T>(T originalProperty, T updateProperty, Action<T> setOutput)
            where T : struct
        {
            if (originalProperty.Equals(updateProperty))
            {
                return null;
            }

            // The setter runs first; if it throws, Changed keeps its previous value.
            setOutput(updateProperty);
            this.Changed = true;
            return updateProperty;
        }

        public string NewValueIfDifferent(string originalProperty, string updateProperty)
        {
            // The comparison is ordinal and case-sensitive, so "a" against "A" counts as a change.
            // Original "a" with update null returns null but still sets Changed, so the return
            // alone cannot tell "unchanged" from "cleared".
            if (String.Equals(originalProperty, updateProperty, StringComparison.Ordinal))
            {
                return null;
            }

            this.Changed = true;
            return updateProperty;
        }

        public string NewValueIfDifferentAndSet(string originalProperty, string updateProperty, Action<string> setOutput)
        {
            if (String.Equals(originalProperty, updateProperty, StringComparison.Ordinal))
            {
                return null;
            }

            setOutput(updateProperty);
            this.Changed = true;
            return updateProperty;
        }

        public Nullable<Guid> NewValueIfDifferent(Nullable<Guid> originalProperty, Nullable<Guid> updateProperty)
        {
            // A pair is unchanged only when both are null or both hold the same Guid. Going from
            // null to a Guid returns that Guid; going from a Guid to null returns null with
            // Changed set.
            if ((originalProperty.HasValue == updateProperty.HasValue)
                && (!originalProperty.HasValue || (originalProperty.Value == updateProperty.Value)))
            {
                return null;
            }

            this.Changed = true;
            return updateProperty;
        }

        public Nullable<Guid> NewValueIfDifferentAndSet(Nullable<Guid> originalProperty, Nullable<Guid> updateProperty, Action<Nullable<Guid>> setOutput)
        {
            if ((originalProperty.HasValue == updateProperty.HasValue)
                && (!originalProperty.HasValue || (originalProperty.Value == updateProperty.Value)))
            {
                return null;
            }

            setOutput(updateProperty);
            this.Changed = true;
            return updateProperty;
        }
    }
}
