/*
 * Defines the logon metrics payload for one session: user identity, group policy
 * client-side-extension records, reconnect data and two profile-load records. Every type here is a
 * plain read-write property bag, so XmlSerializer maps each public property to an element of the
 * same name, including the lower-case ones.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Session id and key come from VdaSessionPayload; the properties here add the user and the
    /// per-phase records.
    /// </summary>
    public class LogonMetricsData : VdaSessionPayload
    {
        public String UserName
        {
            get;
            set;
        }

        /// <summary>
        /// The lower-case name is written as-is as the XML element name, so renaming it changes the
        /// wire format.
        /// </summary>
        public String userSid
        {
            get;
            set;
        }

        public List<GPORecord> GPOData
        {
            get;
            set;
        }

        public EuemReconnectRecord EuemReconnectData
        {
            get;
            set;
        }

        public ProfileLoadDataRecord ProfileLoadData
        {
            get;
            set;
        }

        public ProfileLoadUPMRecord ProfileLoadUPM
        {
            get;
            set;
        }       
    }

    public class ProfileLoadDataRecord
    {
        /// <summary>
        /// These lower-case names also become element names unchanged.
        /// </summary>
        public uint filesCount { get; set; }
        public uint largeFilesCount { get; set; }
        public ulong profileSize { get; set; }
    }

    public class ProfileLoadUPMRecord
    {
        public string logonSession { get; set; }
        public uint ProfileFileCount { get; set; }
        public uint ProfileFolderCount { get; set; }
        public uint ProfileProvider { get; set; }
        public ulong ProfileSize { get; set; }
        public uint ProfileType { get; set; }
    }

    public class EuemReconnectRecord
    {
        public Boolean IsReconnect
        {
            get;
            set;
        }

        public uint SCD { get; set; }

        public uint SSSD { get; set; }
    }

    public class GPORecord
    {
        public String CseName
        {
            get;
            set;
        }

        public uint Id
        {
            get;
            set;
        }

        public uint Time
        {
            get;
            set;
        }

        public List<String> Description
        {
            get;
            set;
        }        

        public uint ErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// XmlSerializer writes enum members by name, so the element holds Passed, Warning or Error
        /// rather than the number.
        /// </summary>
        public CSEState State
        {
            get;
            set;
        }

        public String ChunkId
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Passed is 0, so a GPORecord whose State was never set reads as Passed.
    /// </summary>
    public enum CSEState
    {
        Passed = 0,
        Warning = 1,
        Error = 2,
    };
}
