/*
 * Models sets of versions and scopes as two 64-bit masks, plus read and write access masks that
 * start all false and are set by nothing in this file. Match tests whether two tokens share any
 * version and any scope. Equality and hashing look only at the scope and version bits, and the |
 * and & operators combine those bits into a new token. The access masks are used only by CanRead
 * and CanWrite.
 */
using System.Collections;

namespace Obrotro.GroupPolicy.Utilities
{
    public class VersionToken
    {
        public const int MaxNumberOfVersions = 64;

        internal readonly BitArray ScopeStorage;
        internal readonly BitArray VersionStorage;
        internal BitArray WriteAccessStorage;
        internal BitArray ReadAccessStorage;

        public VersionToken()
        {
            ReadAccessStorage = new BitArray(MaxNumberOfVersions);
            WriteAccessStorage = new BitArray(MaxNumberOfVersions);
            ScopeStorage = new BitArray(MaxNumberOfVersions);
            VersionStorage = new BitArray(MaxNumberOfVersions);
        }

        /// <summary>
        /// Both arrays must have at least 64 elements, or indexing throws; only the first 64 are
        /// read.
        /// </summary>
        public VersionToken(bool[] scope, bool[] version)
            : this()
        {
            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                ScopeStorage[index] = scope[index];
                VersionStorage[index] = version[index];
            }
        }

        /// <summary>
        /// The shared version bit and the shared scope bit need not sit at the same index. Example:
        /// versions {3} and {3, 5} with scopes {0} and {0} match, but with scopes {0} and {1} they
        /// do not.
        /// </summary>
        public bool Match(VersionToken right)
        {
            var versionsMatch = false;

            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                if (VersionStorage[index] & right.VersionStorage[index])
                {
                    versionsMatch = true;
                    break;
                }
            }

            var isScope = false;

            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                if (ScopeStorage[index] & right.ScopeStorage[index])
                {
                    isScope = true;
                    break;
                }
            }

            return versionsMatch & isScope;
        }

        /// <summary>
        /// True when any index is set in both read masks; two fresh tokens can never read, since
        /// their masks are all false.
        /// </summary>
        public bool CanRead(VersionToken right)
        {
            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                if (ReadAccessStorage[index] & right.ReadAccessStorage[index])
                {
                    return true;
                }
            }

            return false;
        }

        public bool CanWrite(VersionToken right)
        {
            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                if (WriteAccessStorage[index] & right.WriteAccessStorage[index])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets every scope and version bit but leaves the access masks as they are.
        /// </summary>
        public void EnableAll()
        {
            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                ScopeStorage[index] = true;
                VersionStorage[index] = true;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is VersionToken && (this == (VersionToken)obj);
        }

        /// <summary>
        /// The null-conditional reads make two nulls equal and a null versus a token unequal, since
        /// null never equals a bool.
        /// </summary>
        public static bool operator ==(VersionToken left, VersionToken right)
        {
            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                if (left?.ScopeStorage[index] != right?.ScopeStorage[index] || left?.VersionStorage[index] != right?.VersionStorage[index])
                {
                    return false;
                }
            }

            return true;
        }

        public static bool operator !=(VersionToken left, VersionToken right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            // Combines the scope and version bits, so tokens that are equal hash alike.
            var hash = 17;

            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                hash = unchecked(hash * 31 + (ScopeStorage[index] ? 1 : 0));
                hash = unchecked(hash * 31 + (VersionStorage[index] ? 1 : 0));
            }

            return hash;
        }

        /// <summary>
        /// The result is built through the array constructor, so its access masks are all false
        /// whatever the operands held; a null operand throws.
        /// </summary>
        public static VersionToken operator |(VersionToken left, VersionToken right)
        {
            var scope = new bool[MaxNumberOfVersions];
            var version = new bool[MaxNumberOfVersions];

            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                scope[index] = left.ScopeStorage[index] | right.ScopeStorage[index];
                version[index] = left.VersionStorage[index] | right.VersionStorage[index];
            }

            return new VersionToken(scope, version);
        }

        /// <summary>
        /// Like |, but keeps only bits set in both operands; the access masks are likewise reset.
        /// </summary>
        public static VersionToken operator &(VersionToken left, VersionToken right)
        {
            var scope = new bool[MaxNumberOfVersions];
            var version = new bool[MaxNumberOfVersions];

            for (var index = 0; index < MaxNumberOfVersions; index++)
            {
                scope[index] = left.ScopeStorage[index] & right.ScopeStorage[index];
                version[index] = left.VersionStorage[index] & right.VersionStorage[index];
            }

            return new VersionToken(scope, version);
        }

        public VersionToken BitwiseOr(VersionToken right)
        {
            return (this | right);
        }

        public VersionToken BitwiseAnd(VersionToken right)
        {
            return (this & right);
        }

        public override string ToString()
        {
            return string.Format(" Version Storage: {0} | Scope Storage: {1}", VersionStorage, ScopeStorage);
        }
    }
}
