/*
 * Describes one installer failure taken from a log and defines when two failures count as the
 * same. Hashing uses only the numeric error code. Equality builds an id string from package name,
 * code, action, operation and object category and info, hashes it with SHA-256, and compares the
 * first four bytes rendered as a prefixed hex id. Together these overrides make instances usable
 * as dictionary keys, where a hash-code match is followed by the digest comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Obrotro.MSILogAnalyzer
{
    [Serializable()]
    public class MsiErrorInfo
    {
        public string ProductMsi { get; set; }

        public string ErrorCode { get; set; }

        public string Action { get; set; }

        public string Operation { get; set; }

        public DateTime ActionStartTime { get; set; }

        public string FailingBinary { get; set; }

        public string ActionData { get; set; }

        public string ActionDataStr { get; set; }

        public string ActionDataInt { get; set; }

        public ObjectCategory ActionObjectCategory { get; set; }

        public string ActionObjectInfo { get; set; }

        /// <summary>
        /// Every constructor creates both lists, so they start empty rather than null.
        /// </summary>
        public List<string> UnknownMessages { get; set; }

        public List<string> MsisMessages { get; set; }

        public InstallType TheInstallType { get; set; }

        public MsiErrorInfo(string productMsi, string errorCode, string failureAction, string failureOperation)
        {
            this.ProductMsi = productMsi;
            this.ErrorCode = errorCode;
            this.Action = failureAction;
            this.Operation = failureOperation;
            this.UnknownMessages = new List<string>();
            this.MsisMessages = new List<string>();
        }

        public MsiErrorInfo(string productMsi, string errorCode, string failureAction, string failureOperation, 
            ObjectCategory actionObjectCategory, string actionObjectInfo)
        {
            ProductMsi = productMsi;
            ErrorCode = errorCode;
            Action = failureAction;
            Operation = failureOperation;
            ActionObjectCategory = actionObjectCategory;
            ActionObjectInfo = actionObjectInfo;
            UnknownMessages = new List<string>();
            MsisMessages = new List<string>();
        }

        /// <summary>
        /// Leaves every string property null; ErrorCode must be set before the object is hashed or
        /// compared, since both paths read it.
        /// </summary>
        public MsiErrorInfo()
        {
            UnknownMessages = new List<string>();
            MsisMessages = new List<string>();
        }

        /// <summary>
        /// A code containing "0x" or "0X" is parsed as a base-16 Int32; otherwise "1920" hashes to
        /// 1920, and a decimal string that fails to parse hashes to -1. A hex code longer than
        /// eight digits makes Convert throw.
        /// </summary>
        public override int GetHashCode()
        {
            if (ErrorCode.Contains("0X") || ErrorCode.Contains("0x"))
            {
                return Convert.ToInt32(ErrorCode, 16);
            }
            else
            {
                int iErrorCode;

                if (Int32.TryParse(ErrorCode, out iErrorCode))
                    return iErrorCode;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Unlike GetHashCode, this reads hex codes as Int64, so "0xc0000409" gives 3221226505
        /// rather than a negative value. A non-numeric decimal code throws FormatException instead
        /// of yielding -1.
        /// </summary>
        public Int64 GetErrorCode()
        {
            if (ErrorCode.Contains("0X") || ErrorCode.Contains("0x"))
            {
                return Convert.ToInt64(ErrorCode, 16);
            }
            else
            {
                return Int32.Parse(ErrorCode, CultureInfo.CurrentCulture);
            }
        }

        public string StringToUniqueId(string s, string prefix)
        {
            try
            {

                Byte[] theBytes = Encoding.UTF8.GetBytes(s);
                Byte[] hash;
                try
                {
                    using (var sha256 = new SHA256CryptoServiceProvider())
                    {
                        hash = sha256.ComputeHash(theBytes);
                    }
                }
                catch (Exception ex)
                {
                    // If the native provider cannot be created or fails, the managed
                    // implementation computes the same SHA-256 digest.
                    Log.TraceErr("Error while attempting to generate Unique Id with native crypto:\n{0}", ex);
                    using (var sha = new SHA256Managed())
                    {
                        hash = sha.ComputeHash(theBytes);
                    }
                }
                // Shift binds tighter than OR, so the first four digest bytes are assembled
                // little-endian: bytes 12 34 56 78 give 0x78563412, formatted as "CMLA:78563412".
                int val = hash[0] | hash[1] << 8 | hash[2] << 16 | hash[3] << 24;

                return String.Format(CultureInfo.InvariantCulture, "{0}:{1:X8}",
                    prefix, val);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error while attempting to generate Unique Id:\n{0}", ex);
                // Any other failure, such as a null input string, yields null.
                return null; 
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MsiErrorInfo);
        }

        /**
         * Generates an error id based on mostly installation stage (action), ProductMsi, ErrorCode
         */
        public string GenerateErrorId(MsiErrorInfo eInfo)
        {
            StringBuilder sb = new StringBuilder();
            // Package name and error code are uppercased with the current culture, so their case
            // does not matter. Action, operation and object fields stay case-sensitive, and a null
            // object info formats as empty.
            sb.AppendFormat("ProductMsi: {0};", eInfo.ProductMsi.ToUpper());
            sb.AppendFormat("ErrorCode: {0};", eInfo.ErrorCode.ToUpper());
            sb.AppendFormat("Action: {0};", eInfo.Action);
            sb.AppendFormat("Operation: {0};", eInfo.Operation);
            sb.AppendFormat("ObjectCategory: {0};", eInfo.ActionObjectCategory);
            sb.AppendFormat("ObjectInfo: {0};", eInfo.ActionObjectInfo);
            return sb.ToString();
        }

        public bool Equals(MsiErrorInfo eInfo)
        {
            // Equality holds when both ids give the same 32-bit value from their digests, so
            // truncated hashes of the id strings are compared, not the strings themselves.
            string thisId = GenerateErrorId(eInfo);
            string thatId = GenerateErrorId(this);

                if (StringToUniqueId(thisId, "CMLA").Equals(StringToUniqueId(thatId, "CMLA")))
                {
                    return true;
                }
                else
                {
                    return false;
                }
        }
    }
}
