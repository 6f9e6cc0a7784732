/*
 * Builds policy expressions as text rather than evaluating them. Each method wraps its operands'
 * Value strings into a function-call string and returns it inside a typed FAType wrapper, so calls
 * nest into one expression such as And( Equal( a, b ), x ). The FABoolean, FAInteger, FAByteArray
 * and FAString classes carry that text. Their implicit conversions turn C# bools, ints, byte
 * arrays and strings into literals, or insert a conversion call when a byte array is used as a
 * string or integer. Interpolating an operand calls its ToString, which returns Value unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Obrotro.GroupPolicy.Utilities
{
    public static class Expr
    {
        /// <summary>
        /// Operands are interpolated as their expression text, so WildcardMatch("a*",
        /// StringVar("n")) yields Obrotro.Policy.Templates:WildcardMatch( "a*", n ) with the
        /// literal quoted and the name bare.
        /// </summary>
        public static FABoolean WildcardMatch(FAString pattern, FAString str)
        {
            return new FABoolean($"Obrotro.Policy.Templates:WildcardMatch( {pattern}, {str} )");
        }

        public static FABoolean IsStringInMultistring(FAByteArray multistring, FAString pattern, FABoolean caseSensitive)
        {
            return new FABoolean($"Obrotro.Policy.Templates:IsStringInMultiString( {multistring}, {pattern}, {caseSensitive} )");
        }

        public static FABoolean IsIpInRange(FAString ip, FAByteArray start, FAByteArray end)
        {
            return new FABoolean($"Obrotro.Policy.Templates:IsIpInRange( {ip}, {start}, {end} )");
        }

        public static FABoolean CheckOUMembership(FAString dn)
        {
            return new FABoolean($"Obrotro.Policy.Templates:CheckOUMembership( {dn} )");
        }

        public static FABoolean CheckSidMembership(FAByteArray sid)
        {
            return new FABoolean($"Obrotro.Policy.Templates:CheckSidMembership( {sid} )");
        }

        public static FAInteger CurrentSession()
        {
            return new FAInteger("Obrotro.Policy.Templates:CurrentSession()");
        }

        public static FAInteger CseVersion()
        {
            return new FAInteger("Obrotro.Policy.Templates:CseVersion()");
        }

        /// <summary>
        /// Refers to a variable by name: for name Foo the text is $Foo.isValid here and $Foo.value
        /// in RegistryValue.
        /// </summary>
        public static FABoolean RegistryValueExists(string name)
        {
            return new FABoolean($"${name}.isValid");
        }

        public static FAByteArray RegistryValue(string name)
        {
            return new FAByteArray($"${name}.value");
        }

        public static FAString IntToString(FAInteger integer)
        {
            return new FAString($"FullArmor.GroupPolicyFramework.FunctionTypes:IntToString({integer})");
        }

        public static FAByteArray IntToByteArray(FAInteger integer)
        {
            return new FAByteArray($"FullArmor.GroupPolicyFramework.FunctionTypes:IntToByteArray({integer})");
        }

        public static FAString ByteArrayToString(FAByteArray byteArray)
        {
            return new FAString($"FullArmor.GroupPolicyFramework.FunctionTypes:ByteArrayToString({byteArray})");
        }

        public static FAInteger ByteArrayToInt(FAByteArray byteArray)
        {
            return new FAInteger($"FullArmor.GroupPolicyFramework.FunctionTypes:ByteArrayToInt({byteArray})");
        }

        public static FAByteArray StringToByteArray(FAString s)
        {
            return new FAByteArray($"FullArmor.GroupPolicyFramework.FunctionTypes:StringToByteArray({s})");
        }

        public static FAByteArray BoolToByteArray(FABoolean b)
        {
            // Both results are one-byte array literals made by the implicit byte[] conversion, so
            // the output is an If call that chooses the byte 1 or the byte 0.
            return If<FAByteArray>(b, new byte[] { 0x01 }, new byte[1]);
        }

        public static FAInteger Length(FAString s)
        {
            return new FAInteger($"FullArmor.GroupPolicyFramework.FunctionTypes:Length({s})");
        }

        public static FAInteger BitAnd(FAInteger left, FAInteger right)
        {
            return new FAInteger($"FullArmor.GroupPolicyFramework.FunctionTypes:BitAnd({left}, {right})");
        }

        /// <summary>
        /// Generic code cannot call the internal string constructors, so the non-public
        /// parameterless constructor is found by reflection and Value is set afterwards; each
        /// FAType subclass here declares one. For a T without such a constructor the error is
        /// traced and null is returned.
        /// </summary>
        public static T If<T>(FABoolean condition, T thenResult, T elseResult)
            where T : FAType
        {
            var constructor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var newInstance = (T)constructor?.Invoke(null);                                                               

            if (newInstance != null)
            {
                newInstance.Value = $"FullArmor.GroupPolicyFramework.FunctionTypes:If({condition}, {thenResult}, {elseResult})";
            }
            else
            {
                Log.Tracer.TraceError("Expr.cs-110 " +typeof(T).Name);
            }

            return newInstance;
        }

        #region Equality Functions

        public static FABoolean Equal(FAString lhs, FAString rhs)
        {
            return new FABoolean($"Equal( {lhs}, {rhs} )");
        }

        public static FABoolean Equal(FAInteger lhs, FAInteger rhs)
        {
            return new FABoolean($"Equal( {lhs}, {rhs} )");
        }

        /// <summary>
        /// Composed rather than primitive: NotEqual(a, b) yields Not( Equal( a, b ) ).
        /// </summary>
        public static FABoolean NotEqual(FAInteger lhs, FAInteger rhs)
        {
            return Not(Equal(lhs, rhs));
        }

        public static FABoolean GreaterThan(FAInteger lhs, FAInteger rhs)
        {
            return new FABoolean($"GreaterThan( {lhs}, {rhs} )");
        }

        #endregion

        #region boolean expressions

        public static FABoolean And(IEnumerable<FABoolean> operands)
        {
            return And(operands.ToArray());
        }

        /// <summary>
        /// An empty list yields the literal true, and a single operand is returned as the same
        /// instance without wrapping; two or more give, for example, And( x, y, z ).
        /// </summary>
        public static FABoolean And(params FABoolean[] operands)
        {
            switch (operands.Length)
            {
                case 0:
                    return true;
                case 1:
                    return operands[0];
                default:
                    return new FABoolean("And( " + string.Join(", ", operands.Select(o => o.Value).ToArray()) + " )");
            }
        }

        public static FABoolean Or(IEnumerable<FABoolean> operands)
        {
            return Or(operands.ToArray());
        }

        public static FABoolean Or(params FABoolean[] operands)
        {
            switch (operands.Length)
            {
                case 0:
                    return true;
                case 1:
                    return operands[0];
                default:
                    return new FABoolean("Or( " + string.Join(", ", operands.Select(o => o.Value).ToArray()) + " )");
            }
        }

        public static FABoolean Not(FABoolean expression)
        {
            return new FABoolean($"Not( {expression} )");
        }

        #endregion boolean expressions

        #region string expressions

        public static FAString Concat(params FAString[] operands)
        {
            // Operands are joined with + and no surrounding call, so Concat("a", StringVar("n"))
            // gives "a" + n; no operands give empty text.
            return new FAString(string.Join(" + ", operands.Select(o => o.Value).ToArray()));
        }

        #endregion

        #region Literals

        public static FAString LiteralString(string str)
        {
            return new FAString("\"" + str + "\"");
        }

        public static FAString StringVar(string name)
        {
            return new FAString(name);
        }

        public static FAInteger LiteralInteger(int integer)
        {
            // Invariant culture keeps the digits and minus sign the same on every locale, so -5
            // always prints as -5.
            return new FAInteger(integer.ToString(CultureInfo.InvariantCulture));
        }

        public static FAInteger IntegerVar(string name)
        {
            return new FAInteger(name);
        }

        public static FAByteArray LiteralByteArray(byte[] array)
        {
            // Byte arrays are written as base64 inside brackets; an empty array gives [], the same
            // text as FAByteArray.Empty.
            return new FAByteArray("[" + Convert.ToBase64String(array) + "]");
        }

        public static FAByteArray ByteArrayVar(string name)
        {
            return new FAByteArray(name);
        }

        public static FABoolean BoolVar(string name)
        {
            return new FABoolean(name);
        }

        #endregion
    }

    #region FAType Family

    /// <summary>
    /// Base of the typed wrappers; Value holds the expression text and can be set only from inside
    /// this assembly.
    /// </summary>
    public class FAType
    {
        public string Value { get; internal set; }

        public override string ToString()
        {
            return Value;
        }
    }

    public class FABoolean : FAType
    {
        internal FABoolean()
        {
        }

        internal FABoolean(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Lets plain bools appear as operands, becoming the bare words true and false.
        /// </summary>
        public static implicit operator FABoolean(bool b)
        {
            return new FABoolean(b ? "true" : "false");
        }
    }

    public class FAInteger : FAType
    {
        internal FAInteger()
        {
        }

        internal FAInteger(string value)
        {
            Value = value;
        }

        public static implicit operator FAInteger(int i)
        {
            return Expr.LiteralInteger(i);
        }

        /// <summary>
        /// Using a byte array where an integer is expected wraps it in a ByteArrayToInt call rather
        /// than converting any data.
        /// </summary>
        public static implicit operator FAInteger(FAByteArray array)
        {
            return Expr.ByteArrayToInt(array);
        }
    }

    public class FAByteArray : FAType
    {
        internal FAByteArray()
        {
        }

        internal FAByteArray(string value)
        {
            Value = value;
        }

        public static implicit operator FAByteArray(byte[] array)
        {
            return Expr.LiteralByteArray(array);
        }

        /// <summary>
        /// Returns a new instance on every access.
        /// </summary>
        public static FAByteArray Empty => new FAByteArray("[]");
    }

    public class FAString : FAType
    {
        internal FAString()
        {
        }

        internal FAString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Plain strings become quoted literals through LiteralString, while StringVar keeps a name
        /// unquoted.
        /// </summary>
        public static implicit operator FAString(string str)
        {
            return Expr.LiteralString(str);
        }

        public static implicit operator FAString(FAByteArray array)
        {
            return Expr.ByteArrayToString(array);
        }
    }

    #endregion
}
