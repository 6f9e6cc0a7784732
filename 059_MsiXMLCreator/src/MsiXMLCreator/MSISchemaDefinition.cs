/*
 * Holds a fixed, in-memory description of installer database tables as nested object arrays, with
 * no methods, so any reader has to walk and cast the arrays itself. Each table entry is a
 * three-element array: table name, a boolean flag, and an array of column entries. Each column
 * entry has seven elements, in the order given by the inline header comments. Type names are kept
 * as full framework type-name strings rather than Type objects, so a reader compares or resolves
 * them as text. Integer and boolean values are stored boxed, so they must be unboxed to exactly
 * int and bool.
 */
using System;
namespace MsiXMLCreator {
    /// <summary>
    /// Only a container for the static table. Nothing here checks it at run time: that table names
    /// are unique, that each row has exactly seven fields, or that Max fits the Type all rest on
    /// the literal data below. There are no lookup helpers, so finding a table by name means a
    /// linear scan that compares element 0 of each entry.
    /// </summary>
    public class MSISchemaDefinition {
        /// <summary>
        /// Tables are listed with _Validation first, then mostly alphabetical, with Property last;
        /// the second flag is true only for Property. Column order inside a table is kept as
        /// written, so index-based readers depend on it. Max is not tied to Type: most Int32 and
        /// Byte[] columns use -1, but Component.Attributes uses 0, MsiFileHash.Options uses 512 and
        /// IniFile.Value uses int.MaxValue. Temporary is false only on Byte[] columns. Readonly
        /// fixes only this field's reference, so the nested arrays stay writable and any change
        /// made to them is seen by every reader.
        /// </summary>
        public static readonly object[] _valid_schema = new object[] {
            // Table Name, Temporary, Columns
            new object[] { "_Validation"  , false, new object[] {
                /* Column Name,          Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Table"     , "System.String", false,  512, true,  true, true },
                new object[] { "Column"    , "System.String", false,  512, true,  true, true  },
                new object[] { "Nullable"  , "System.String", false,  512, true,  true, true  },
                new object[] { "MinValue"  , "System.Int32",  true,   -1,  true,  true, false },
                new object[] { "MaxValue"  , "System.Int32",  true,   -1,  true,  true, false },
                new object[] { "KeyTable"  , "System.String", true,  1024, true,  true, false },
                new object[] { "KeyColumn" , "System.Int32",  true,   -1,  true,  true, false },
                new object[] { "Category"  , "System.String", true,  512,  true,  true, false },
                new object[] { "Set"       , "System.String", true,  1024, true,  true, false },
                new object[] { "Description"    , "System.String", true,  1024, true,  true, false }
                } },

            new object[] { "ActionText"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"     , "System.String", false,   512, true,  true, true },
                new object[] { "Description", "System.String", true,    -1, true,  true, false },
                new object[] { "Template"    , "System.String", true,   512, true,  true, false },
                } },

            new object[] { "AdminExecuteSequence"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"     , "System.String", false,   512, true,  true, true },
                new object[] { "Condition"    , "System.String", true,  4000, true,  true, false },
                new object[] { "Sequence"   , "System.Int32", false,   -1, true,  true, false }
                } },

            new object[] { "AdminUISequence"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"     , "System.String", false,   512, true,  true, true },
                new object[] { "Condition"    , "System.String", true,  4000, true,  true, false },
                new object[] { "Sequence"   , "System.Int32", false,   -1, true,  true, false }
                } },

            new object[] { "AdvtExecuteSequence"  , false, new object[] {
                /* Column Name,       Type,   Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"     , "System.String", false,  512, true,  true, true },
                new object[] { "Condition" , "System.String",  true, 4000, true,  true, false },
                new object[] { "Sequence"  , "System.Int32",   false,  -1, true,  true, false}
                } },

            new object[] { "AppId"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "AppId"     , "System.String", false,  512, true,  true, true },
                new object[] { "RemoteServerName", "System.String", true, 1024, true,  true, false },
                new object[] { "LocalService", "System.String", true, 1024, true,  true, false },
                new object[] { "ServiceParameters", "System.String", true, 1024, true,  true, false },
                new object[] { "DllSurrogate", "System.String", true, 1024, true,  true, false },
                new object[] { "ActivateAtStorage", "System.Int32", true, -1, true,  true, false },
                new object[] { "RunAsInteractiveUser", "System.Int32", true, -1, true,  true, false}
                } },

            new object[] { "AppSearch"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true,  true, true   },
                new object[] { "Signature_", "System.String", false,  512, true,  true, true   }
                } },

            new object[] { "BBControl"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Billboard_", "System.String", false,  512, true,  true, true },
                new object[] { "BBControl" , "System.String", false,  512, true,  true, true },
                new object[] { "Type"      , "System.String", false,  512, true,  true, false },
                new object[] { "X"          , "System.Int32", false,    -1, true,  true, false },
                new object[] { "Y"          , "System.Int32", false,    -1, true,  true, false },
                new object[] { "Width"      , "System.Int32", false,    -1, true,  true, false },
                new object[] { "Height"     , "System.Int32", false,    -1, true,  true, false },
                new object[] { "Attributes" , "System.Int32", true,    -1, true,  true, false },
                new object[] { "Text"      , "System.String", true,    512, true,  true, false }
                } },

            new object[] { "Billboard"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Billboard" , "System.String", false, 512, true,  true, true  },
                new object[] { "Feature_"  , "System.String", false, 512, true,  true, false },
                new object[] { "Action"    , "System.String", true,  512, true,  true, false  },
                new object[] { "Ordering"  , "System.Int32", true,  -1, true,  true, false  }
                } },

            new object[] { "Binary"      , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Name"      , "System.String", false, 512, true,  true, true  },
                new object[] { "Data"      , "System.Byte[]", true,   -1, true,  false, false }
                } },

            new object[] { "BindImage"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "File_"     , "System.String", false, 512, true,  true, true  },
                new object[] { "Path"      , "System.String", true,  1024, true,  true, false }
                } },

            new object[] { "CCPSearch"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Signature_", "System.String", false, 512, true,  true, true }
                } },

            new object[] { "Checkbox"    , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true,  true,  true },
                new object[] { "Value"     , "System.String", true,  512, true,  true,  false }
                } },

            new object[] { "Class"       , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "CLSID"     , "System.String", false,  512, true,  true, true  },
                new object[] { "Context"   , "System.String", false,  512, true,  true, true  },
                new object[] { "Component_", "System.String", false,  512, true,  true, true  },
                new object[] { "ProgId_Default", "System.String", true, 1024,true,  true, false },
                new object[] { "Description", "System.String", true,   1024,true,  true, false },
                new object[] { "AppId_"    , "System.String", true,   512, true,  true, false },
                new object[] { "FileTypeMask", "System.String", true,  1024,true,  true, false },
                new object[] { "Icon_"     , "System.String", true,   512, true,  true, false },
                new object[] { "IconIndex" , "System.Int32", true,    -1,  true,  true, false },
                new object[] { "DefInprocHandler", "System.String", true, 512, true,  true, false},
                new object[] { "Argument"  , "System.String", true,   1024,true,  true, false },
                new object[] { "Feature_"  , "System.String", false,   512, true,  true, false },
                new object[] { "Attributes" , "System.Int32", true,    -1,  false,  true, false }
                } },

            new object[] { "ComboBox"    , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true,  true, true  },
                new object[] { "Order"     , "System.Int32", false,  -1,  true,  true, true },
                new object[] { "Value"     , "System.String", false, 512, true,  true, false },
                new object[] { "Text"      , "System.String", true,  512, true,  true, false }
                } },

            new object[] { "CompLocator" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Signature_", "System.String", false, 512, true,  true, true  },
                new object[] { "ComponentId", "System.String", false, 512, true,  true, false },
                new object[] { "Type"      , "System.Int32", true,   -1,  true,  true, false }
                } },

            new object[] { "Complus"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Component_", "System.String", false, 512, true,  true, true  },
                new object[] { "ExpType"   , "System.Int32", true,   -1,  true,  true, false }
                } },

            new object[] { "Component"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Component" , "System.String", false, 512, true,  true, true  },
                new object[] { "ComponentId", "System.String", true,  512, true,  true, false },
                new object[] { "Directory_", "System.String", false, 512, true,  true, false },
                new object[] { "Attributes", "System.Int32", false,   0,  true,  true, false },
                new object[] { "Condition" , "System.String", true, 4000, true,  true, false },
                new object[] { "KeyPath"   , "System.String", true,  512, true,  true, false }
                } },

            new object[] { "Condition"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Feature_"  , "System.String", false,512, true,  true, true  },
                new object[] { "Level"     , "System.Int32", false, -1, true,  true, true },
                new object[] { "Condition" , "System.String", true,4000, true,  true, false }
                } },

            new object[] { "Control"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Dialog_"   , "System.String", false, 512, true,  true, true },
                new object[] { "Control"   , "System.String", false, 512, true,  true, true },
                new object[] { "Type"      , "System.String", false, 512, true,  true, false },
                new object[] { "X"          , "System.Int32", false,   -1, true,  true, false },
                new object[] { "Y"          , "System.Int32", false,   -1, true,  true, false },
                new object[] { "Width"      , "System.Int32", false,   -1, true,  true, false },
                new object[] { "Height"     , "System.Int32", false,   -1, true,  true, false },
                new object[] { "Attributes" , "System.Int32", true,    -1, true,  true, false },
                new object[] { "Property"  , "System.String", true,  512, true,  true, false },
                new object[] { "Text"      , "System.String", true,   -1, true,  true, false },
                new object[] { "Control_Next"  , "System.String", true,  512, true,  true, false },
                new object[] { "Help"  , "System.String", true,   -1, true,  true, false}
                } },

            new object[] { "ControlCondition", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Dialog_"   , "System.String", false,512, true,  true, true },
                new object[] { "Control_"  , "System.String", false,512, true,  true, true },
                new object[] { "Action"    , "System.String", false,512, true,  true, true },
                new object[] { "Condition" , "System.String", false,4000,true,  true, true }
                } },

            new object[] { "ControlEvent", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Dialog_"   , "System.String", false,512, true,  true, true },
                new object[] { "Control_"  , "System.String", false,512, true,  true, true },
                new object[] { "Event"     , "System.String", false,512, true,  true, true },
                new object[] { "Argument"  , "System.String", false,1024,true,  true, true },
                new object[] { "Condition" , "System.String", true,4000, true,  true, true },
                new object[] { "Ordering"  , "System.Int32", true, -1,    true,  true, false }
                } },

            new object[] { "CreateFolder", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Directory_"  , "System.String", false, 512, true,  true, true },
                new object[] { "Component_"  , "System.String", false, 512, true,  true, true  }
                } },

            new object[] { "CustomAction", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"    , "System.String", false, 512, true,  true, true  },
                new object[] { "Type"      , "System.Int32", false,  -1,  true,  true, false },
                new object[] { "Source"    , "System.String", true,  512, true,  true, false },
                new object[] { "Target"     , "System.String", true,   -1, true,  true, false }
                } },

            new object[] { "Dialog"      , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Dialog"    , "System.String", false, 512, true,  true, true  },
                new object[] { "HCentering", "System.Int32", false,  -1,  true,  true, false },
                new object[] { "VCentering", "System.Int32", false,  -1,  true,  true, false },
                new object[] { "Width"      , "System.Int32", false,    -1, true,  true, false },
                new object[] { "Height"     , "System.Int32", false,    -1, true,  true, false },
                new object[] { "Attributes" , "System.Int32", true,    -1,  true,  true, false },
                new object[] { "Title"     , "System.String", true,  1024, true,  true, false },
                new object[] { "Control_First" , "System.String", false, 512, true,  true, false },
                new object[] { "Control_Default" , "System.String", true, 512, true,  true, false },
                new object[] { "Control_Cancel" , "System.String", true, 512, true,  true, false }
                } },

            new object[] { "Directory"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Directory" , "System.String", false, 512, true,  true, true  },
                new object[] { "Directory_Parent", "System.String", true, 512, true,  true, false },
                new object[] { "DefaultDir", "System.String", false, 1024, true,  true, false }
                } },

            new object[] { "DrLocator"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Signature_", "System.String", false, 512, true,  true, true  },
                new object[] { "Parent"    , "System.String", true,  512, true,  true, true  },
                new object[] { "Path"      , "System.String", true, 1024, true,  true, true  },
                new object[] { "Depth"     , "System.Int32", true,  -1,  true,  true, false }
                } },

            new object[] { "DuplicateFile" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "FileKey"  , "System.String", false,   512, true,  true, true },
                new object[] { "Component_", "System.String", false, 512, true,  true, false },
                new object[] { "File_"     , "System.String", false,  512, true,  true, false },
                new object[] { "DestName"  , "System.String", true,  1024, true,  true, false },
                new object[] { "DestFolder", "System.String", true,   512, true,  true, false }
                } },

            new object[] { "Environment" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Environment", "System.String", false, 512, true,  true, true  },
                new object[] { "Name"      , "System.String", false, 1024, true,  true, false },
                new object[] { "Value"     , "System.String", true,  1024, true,  true, false },
                new object[] { "Component_", "System.String", false, 512, true,  true, false }
                } },

            new object[] { "Error"       , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Error"     , "System.Int32",  false,  -1,  true,  true, true  },
                new object[] { "Message"   , "System.String", true,   -1,  true,  true, false }
                } },

            new object[] { "EventMapping", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Dialog_"   , "System.String", false, 512, true,  true, true  },
                new object[] { "Control_"  , "System.String", false, 512, true,  true, true  },
                new object[] { "Event"     , "System.String", false, 512, true,  true, true  },
                new object[] { "Attribute" , "System.String", false, 512, true,  true, false }
                } },

            new object[] { "Extension"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Extension", "System.String", false,1024, true,  true, true  },
                new object[] { "Component_"  , "System.String", false, 512, true,  true, true  },
                new object[] { "ProgId_"   , "System.String", true, 1024, true,  true, false },
                new object[] { "MIME_"     , "System.String", true,  512, true,  true, false },
                new object[] { "Feature_"  , "System.String", false, 512, true,  true, false }
                } },

            new object[] { "Feature"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Feature"   , "System.String", false, 512, true,  true, true  },
                new object[] { "Feature_Parent", "System.String", true, 512, true, true, false },
                new object[] { "Title"     , "System.String", true,  512, true,  true, false },
                new object[] { "Description", "System.String", true, 1024, true,  true, false },
                new object[] { "Display"   , "System.Int32", true,   -1,  true,  true, false },
                new object[] { "Level"     , "System.Int32", false,  -1,  true,  true, false },
                new object[] { "Directory_", "System.String", true,  512, true,  true, false },
                new object[] { "Attributes" , "System.Int32", false,    -1, true,  true, false }
                } },

            new object[] { "FeatureComponents", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Feature_"  , "System.String", false, 512, true,  true, true  },
                new object[] { "Component_", "System.String", false, 512, true,  true, true  }
                } },

            new object[] { "File"        , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "File"      , "System.String", false, 512, true,  true, true  },
                new object[] { "Component_", "System.String", false, 512, true,  true, false },
                new object[] { "FileName"  , "System.String", false, 1024, true,  true, false },
                new object[] { "FileSize"  , "System.Int32", false,  -1,  true,  true, false },
                new object[] { "Version"   , "System.String", true,  512, true,  true, false },
                new object[] { "Language"  , "System.String", true, 1024, true,  true, false },
                new object[] { "Attributes" , "System.Int32", true,    -1, true,  true, false },
                new object[] { "Sequence"   , "System.Int32", false,  -1,  true,  true, false },
                new object[] { "file_hash"   ,"System.String", true,  512, false,  true, false }
                } },

            new object[] { "FileSFPCatalog", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "File_"     , "System.String", false, 512, true, true, true },
                new object[] { "SFPCatalog_", "System.String", false, 1024, true, true, true}
                } },

            new object[] { "Font"        , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "File_"     , "System.String", false, 512, true, true, true },
                new object[] { "FontTitle" , "System.String", true, 1024, true, true, false }
                } },

            new object[] { "Icon"        , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Name"      , "System.String", false, 512, true, true, true },
                new object[] { "Data"      , "System.Byte[]", true,  -1,  true, false, false }
                } },

            new object[] { "IniFile"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "IniFile"   , "System.String", false, 1024, true, true, true  },
                new object[] { "FileName"  , "System.String", false, 1024, true, true, false },
                new object[] { "DirProperty", "System.String", true,  512, true, true, false },
                new object[] { "Section"   , "System.String", false, 128,  true, true, false },
                new object[] { "Key"       , "System.String", false, 1024, true, true, false },
                new object[] { "Value"     , "System.String", false, 2147483647, true, true, false },
                new object[] { "Action"    , "System.Int32", false, -1,  true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false }
                } },

            new object[] { "IniLocator"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Signature_", "System.String", false, 512, true, true, true },
                new object[] { "FileName"  , "System.String", false, 1024, true, true, false },
                new object[] { "Section"   , "System.String", false, 512, true, true, false },
                new object[] { "Key"       , "System.String", false, 1024, true, true, false },
                new object[] { "Field"     , "System.Int32", true,  -1,  true, true, false },
                new object[] { "Type"      , "System.Int32", true,  -1,  true, true, false }
                } },

            new object[] { "InstallExecuteSequence", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"    , "System.String", false, 512, true, true, true },
                new object[] { "Condition" , "System.String", true, 4000, true, true, false },
                new object[] { "Sequence"  , "System.Int32", false,  -1,  true, true, false }
                } },

            new object[] { "InstallUISequence", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Action"    , "System.String", false, 512, true, true, true },
                new object[] { "Condition" , "System.String", true, 4000, true, true, false },
                new object[] { "Sequence"  , "System.Int32", false,  -1,  true, true, false }
                } },

            new object[] { "IsolatedComponent", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Component_Shared", "System.String", false, 512, true, true, true },
                new object[] { "Component_Application", "System.String", false, 512, true, true, true }
                } },

            new object[] { "LaunchCondition", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Condition" , "System.String", false, 4000, true, true, true },
                new object[] { "Description", "System.String", false, 1024, true, true, false }
                } },

            new object[] { "ListBox"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true,  true,  true },
                new object[] { "Order"     , "System.Int32", false,  -1,  true,  true,  true },
                new object[] { "Value"     , "System.String", false, 512, true,  true,  false },
                new object[] { "Text"      , "System.String", true,  512, true,  true,  false }
                } },

            new object[] { "ListView"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true,  true,  true },
                new object[] { "Order"     , "System.Int32", false,  -1,  true,  true,  true },
                new object[] { "Value"     , "System.String", false, 512, true,  true,  false },
                new object[] { "Text"      , "System.String", true,  512, true,  true,  false },
                new object[] { "Binary_"      , "System.String", true,  512, true,  true,  false }
                } },

            new object[] { "LockPermissions"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "LockObject"  , "System.String", false, 512, true,  true,  true },
                new object[] { "Table"      , "System.String", false, 512, true,  true,  true },
                new object[] { "Domain"     , "System.String", true, 1024, true,  true,  true },
                new object[] { "User"   , "System.String", false, 1024, true,  true,  true },
                new object[] { "Permission" , "System.Int32", true,  -1, true,  true,  false }
                } },

            new object[] { "Media"       , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "DiskId"    , "System.Int32", false,  -1,  true, true, true  },
                new object[] { "LastSequence", "System.Int32", false, -1, true, true, false },
                new object[] { "DiskPrompt", "System.String", true,  512, true, true, false },
                new object[] { "Cabinet"   , "System.String", true, 1024, true, true, false },
                new object[] { "VolumeLabel", "System.String", true, 512, true, true, false },
                new object[] { "Source"    , "System.String", true,  512, true, true, false }
                } },

            new object[] { "MIME"        , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ContentType", "System.String", false, 512, true, true, true },
                new object[] { "Extension_", "System.String", false, 1024, true, true, false },
                new object[] { "CLSID"     , "System.String", true,  512, true, true, false }
                } },

            new object[] { "ModuleComponents", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Component" , "System.String", false, 512, true, true, true },
                new object[] { "ModuleID"  , "System.String", false, 512, true, true, true },
                new object[] { "Language"  , "System.Int32", false,  -1, true, true, true }
                } },

            new object[] { "ModuleDependency", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ModuleID"  , "System.String", false, 512, true, true, true  },
                new object[] { "ModuleLanguage", "System.Int32", false,  -1, true, true, true },
                new object[] { "RequiredID", "System.String", false, 512, true, true, true  },
                new object[] { "RequiredLanguage", "System.Int32", false,  -1, true, true, true },
                new object[] { "RequiredVersion", "System.String", true, 512, true, true, false }
                } },

            new object[] { "ModuleExclusion" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ModuleID"  , "System.String", false, 512, true, true, true  },
                new object[] { "ModuleLanguage", "System.Int32", false,  -1, true, true, true },
                new object[] { "ExcludedID", "System.String", false, 512, true, true, true  },
                new object[] { "ExcludedLanguage", "System.Int32", false,  -1, true, true, true },
                new object[] { "ExcludedMinVersion", "System.String", true, 512, true, true, false },
                new object[] { "ExcludedMaxVersion", "System.String", true, 512, true, true, false }
                } },

            new object[] { "ModuleSignature" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ModuleID"  , "System.String", false, 512, true, true, true  },
                new object[] { "Language"  , "System.Int32", false,  -1, true, true, true },
                new object[] { "Version"   , "System.String", false, 512, true, true, false }
                } },

            new object[] { "MoveFile"    , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "FileKey"   , "System.String", false, 512, true, true, true },
                new object[] { "Component_", "System.String", false, 512, true, true, false },
                new object[] { "SourceName", "System.String", true,  1024, true, true, false },
                new object[] { "DestName"  , "System.String", true,  1024, true, true, false },
                new object[] { "SourceFolder", "System.String", true, 512, true, true, false },
                new object[] { "DestFolder", "System.String", false, 512, true, true, false },
                new object[] { "Options"   , "System.Int32", false,  -1,  true, true, false }
                } },

            new object[] { "MsiAssembly" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Component_", "System.String", false, 512, true, true, true  },
                new object[] { "Feature_"  , "System.String", false, 512, true, true, false },
                new object[] { "File_Manifest", "System.String", true, 512, true, true, false },
                new object[] { "File_Application", "System.String", true, 512, true, true, false },
                new object[] { "Attributes" , "System.Int32", true,    -1, true, true, false }
                } },

            new object[] { "MsiAssemblyName" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Component_", "System.String", false, 512, true,  true, true  },
                new object[] { "Name"      , "System.String", false, 1024, true,  true, true },
                new object[] { "Value"     , "System.String", false, 1024, true,  true, false}
                } },

            new object[] { "MsiDigitalCertificate" , false, new object[] {
                    /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                    new object[] { "DigitalCertificate", "System.String", false, 512, true,  true, true  },
                    new object[] { "CertData"      , "System.Byte[]", true   , -1, true,  false, false }
                } },

            new object[] { "MsiDigitalSignature" , false, new object[] {
                    /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                    new object[] { "Table"      , "System.String", false, 512, true,  true, true  },
                    new object[] { "SignObject"      , "System.String", false, 512, true,  true, true  },
                    new object[] { "DigitalCertificate_"      , "System.String", false, 512, true,  true, false  },
                    new object[] { "Hash"      , "System.Byte[]", true, -1, true,  false, false  }
                } },

            new object[] { "MsiFileHash" , false, new object[] {
                    /* Column Name,       Type, Null?, Max,  Key,  Temporary, Localizable */
                    new object[] { "File_"      , "System.String", false,   512, true,  true, true  },
                    new object[] { "Options"    , "System.Int32", false,   512,  true,  true, false  },
                    new object[] { "HashPart1"  , "System.Int32",  false,   -1,  true,  true, false  },
                    new object[] { "HashPart2"  , "System.Int32",  false,   -1,  true,  true, false  },
                    new object[] { "HashPart3"  , "System.Int32",  false,   -1,  true,  true, false  },
                    new object[] { "HashPart4"  , "System.Int32",  false,   -1,  true,  true, false  }
                } },

            new object[] { "MsiPatchCertificate" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "PatchCertificate", "System.String", false, 512, true,  true, true  },
                    new object[] { "DigitalCertificate_"      , "System.String", false, 512, true,  true, false  }
                } },

            new object[] { "MsiPatchHeaders" , false, new object[] {
                    /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                    new object[] { "StreamRef"   , "System.String", false,  512, true,  true, true  },
                    new object[] { "Header"      , "System.Byte[]", true  ,  -1, true,  false, false }
                } },

            new object[] { "MsiPatchMetadata" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "Company"    , "System.String", true,  512, true,  true, true  },
                    new object[] { "Property"   , "System.String", false, 512, true,  true, true  },
                    new object[] { "Value"      , "System.String", false,  -1, true,  true, false }
                } },

            new object[] { "MsiPatchOldAssemblyFile" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "File_"         , "System.String", false, 512, true,  true, true  },
                    new object[] { "Assembly_"     , "System.String", false, 512, true,  true, true  }
                } },

            new object[] { "MsiPatchOldAssemblyName" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "Assembly"    , "System.String", false, 512, true,  true, true  },
                    new object[] { "Name"   , "System.String", false, 512, true,  true, true  },
                    new object[] { "Value" , "System.String", false, 512, true,  true, false }
                } },

            new object[] { "MsiPatchSequence" , false, new object[] {
                    /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                    new object[] { "PatchFamily"     , "System.String", false, 512, true,  true, true  },
                    new object[] { "ProductCode"    , "System.String", true  ,  512, true,  true, true  },
                    new object[] { "Sequence"   , "System.String", false,  512, true,  true, false },
                    new object[] { "Attributes" , "System.Int32", true    , -1, true,  true, false }
                } },

            new object[] { "ODBCAttribute", false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "Driver_"    , "System.String", false, 512, true,  true, true  },
                    new object[] { "Attribute"  , "System.String", false, 512, true,  true, true  },
                    new object[] { "Value" , "System.String", true, 512, true,  true, false }
                } },

            new object[] { "ODBCDataSource" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "DataSource"    , "System.String", false, 512, true,  true, true  },
                    new object[] { "Component_"   , "System.String", false, 512, true,  true, false  },
                    new object[] { "Description" , "System.String", false, 512, true,  true, false },
                    new object[] { "DriverDescription" , "System.String", false, 512, true,  true, false },
                    new object[] { "Registration" , "System.Int32"     , false, -1    , true,  true, false }
                } },

            new object[] { "ODBCDriver" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "Driver"    , "System.String", false, 512, true,  true, true  },
                    new object[] { "Component_"   , "System.String", false, 512, true,  true, false },
                    new object[] { "Description" , "System.String", false, 512, true,  true, false },
                    new object[] { "File_" , "System.String", false, 512, true,  true, false },
                    new object[] { "File_Setup" , "System.String", true, 512, true,  true, false }
                } },

            new object[] { "ODBCSourceAttribute" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "DataSource_"    , "System.String", false, 512, true,  true, true  },
                    new object[] { "Attribute"   , "System.String", false, 512, true,  true, true  },
                    new object[] { "Value" , "System.String", true, 512, true,  true, false }
                } },

            new object[] { "ODBCTranslator" , false, new object[] {
                    /* Column Name,       Type,   Null?,  Max, Key, Temporary, Localizable */
                    new object[] { "Translator"    , "System.String", false, 512, true,  true, true  },
                    new object[] { "Component_"   , "System.String", false, 512, true,  true, false  },
                    new object[] { "Description" , "System.String", false, 512, true,  true, false },
                    new object[] { "File_" , "System.String", false, 512, true,  true, false },
                    new object[] { "File_Setup" , "System.String", true, 512, true,  true, false }
                } },

            new object[] { "Patch"       , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "File_"     , "System.String", false, 512, true, true, true },
                new object[] { "Sequence"  , "System.Int32", false,  -1,  true, true, true },
                new object[] { "PatchSize" , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Attributes" , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Header"    , "System.Byte[]", true,   -1, true, false, false},
                new object[] { "StreamRef_" , "System.String", true,  512, false, true, false}
                } },

            new object[] { "PatchPackage", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "PatchId"   , "System.String", false, 512, true, true, true  },
                new object[] { "Media_"    , "System.Int32", false,  -1,  true, true, false }
                } },

            new object[] { "ProgId"      , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ProgId"    , "System.String", false, 1024, true, true, true  },
                new object[] { "ProgId_Parent", "System.String", true, 1024, true, true, false },
                new object[] { "Class_"    , "System.String", true,  512, true, true, false },
                new object[] { "Description", "System.String", true, 1024, true, true, false },
                new object[] { "Icon_"     , "System.String", true,  512, true, true, false },
                new object[] { "IconIndex" , "System.Int32", true,   -1,  true, true, false }
                } },

            new object[] { "PublishComponent", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ComponentId", "System.String", false, 512, true, true, true },
                new object[] { "Qualifier" , "System.String", false, 512, true, true, true },
                new object[] { "Component_", "System.String", false, 512, true, true, true },
                new object[] { "AppData"   , "System.String", true, 1024, true, true, false },
                new object[] { "Feature_"  , "System.String", false, 512, true, true, false }
                } },

            new object[] { "RadioButton" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true, true, true  },
                new object[] { "Order"     , "System.Int32", false, -1,   true, true, true },
                new object[] { "Value"     , "System.String", false, 512, true, true, false },
                new object[] { "X"          , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Y"          , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Width"      , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Height"     , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Text"      , "System.String", true,  512, true, true, false },
                new object[] { "Help"      , "System.String", true,  512, true, true, false }
                } },

            new object[] { "RegLocator"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Signature_", "System.String", false, 512, true, true, true },
                new object[] { "Root"      , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Key"       , "System.String", false, 512, true, true, false },
                new object[] { "Name"      , "System.String", true,  512, true, true, false },
                new object[] { "Type"      , "System.Int32", true,   -1,  true, true, false }
                } },

            new object[] { "Registry"    , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Registry"  , "System.String", false, 512, true, true, true  },
                new object[] { "Root"      , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Key"       , "System.String", false, 512, true, true, false },
                new object[] { "Name"      , "System.String", true,  512, true, true, false },
                new object[] { "Value"     , "System.String", true,   -1, true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false }
                } },

            new object[] { "RemoveFile"  , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "FileKey"    , "System.String", false, 512, true, true, true },
                new object[] { "Component_" , "System.String", false, 512, true, true, false },
                new object[] { "FileName"   , "System.String", true,  512, true, true, false },
                new object[] { "DirProperty", "System.String", false, 512, true, true, false },
                new object[] { "InstallMode", "System.Int32", false,   -1, true, true, false }
                } },

            new object[] { "RemoveIniFile", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "RemoveIniFile", "System.String", false, 512, true, true, true },
                new object[] { "FileName"  , "System.String", false, 512, true, true, false },
                new object[] { "DirProperty", "System.String", true, 512, true, true, false },
                new object[] { "Section"   , "System.String", false, 512, true, true, false },
                new object[] { "Key"       , "System.String", false, 512, true, true, false },
                new object[] { "Value"     , "System.String", true, 512, true, true, false },
                new object[] { "Action"    , "System.Int32", false,  -1, true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false }
                } },

            new object[] { "RemoveRegistry", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "RemoveRegistry", "System.String", false, 512, true, true, true },
                new object[] { "Root"      , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Key"       , "System.String", false, 512, true, true, false },
                new object[] { "Name"      , "System.String", true,  512, true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false }
                } },

            new object[] { "ReserveCost" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ReserveKey", "System.String", false, 512, true, true, true },
                new object[] { "Component_", "System.String", false, 512, true, true, false },
                new object[] { "ReserveFolder", "System.String", true, 512, true, true, false },
                new object[] { "ReserveLocal", "System.Int32", false, -1, true, true, false },
                new object[] { "ReserveSource", "System.Int32", false, -1, true, true, false }
                } },

            new object[] { "SFPCatalog", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "SFPCatalog" , "System.String", false, 512, true, true, true },
                new object[] { "Catalog"   , "System.Byte[]", false, -1,  true, false, false },
                new object[] { "Dependency", "System.String", true, 512,  true, true, false }
                } },

            new object[] { "SelfReg" , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "File_"     , "System.String", false, 512, true, true, true },
                new object[] { "Cost"      , "System.Int32", true,  -1,  true, true, false}
                } },

            new object[] { "ServiceControl", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ServiceControl", "System.String", false, 512, true, true, true },
                new object[] { "Name"      , "System.String", false, 512, true, true, false },
                new object[] { "Event"     , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Arguments" , "System.String", true,  512, true, true, false },
                new object[] { "Wait"      , "System.Int32", true,   -1,  true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false }
                } },
 
            new object[] { "ServiceInstall", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "ServiceInstall", "System.String", false, 512, true, true, true },
                new object[] { "Name"      , "System.String", false, 512, true, true, false },
                new object[] { "DisplayName", "System.String", true, 512, true, true, false },
                new object[] { "ServiceType", "System.Int32", false,  -1,  true, true, false },
                new object[] { "StartType" , "System.Int32", false,  -1,  true, true, false },
                new object[] { "ErrorControl", "System.Int32", false, -1, true, true, false },
                new object[] { "LoadOrderGroup", "System.String", true, 512, true, true, false },
                new object[] { "Dependencies", "System.String", true, 512, true, true, false },
                new object[] { "StartName", "System.String", true, 512, true, true, false },
                new object[] { "Password"  , "System.String", true, 512, true, true, false },
                new object[] { "Arguments" , "System.String", true, 512, true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false },
                new object[] { "Description", "System.String", true, 512, false, true, false }
                } },

            new object[] { "Shortcut"    , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Shortcut"  , "System.String", false, 512, true, true, true },
                new object[] { "Directory_", "System.String", false, 512, true, true, false },
                new object[] { "Name"      , "System.String", false, 512, true, true, false },
                new object[] { "Component_", "System.String", false, 512, true, true, false },
                new object[] { "Target"    , "System.String", false, 512, true, true, false },
                new object[] { "Arguments" , "System.String", true,  512, true, true, false },
                new object[] { "Description", "System.String", true,  512, true, true, false },
                new object[] { "Hotkey"    , "System.Int32", true,   -1,  true, true, false },
                new object[] { "Icon_"     , "System.String", true,  512, true, true, false },
                new object[] { "IconIndex" , "System.Int32", true,   -1,  true, true, false },
                new object[] { "ShowCmd"   , "System.Int32", true,   -1,  true, true, false },
                new object[] { "WkDir"     , "System.String", true,  512, true, true, false }
                } },

            new object[] { "Signature"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Signature" , "System.String", false, 512, true, true, true  },
                new object[] { "FileName"  , "System.String", false, 512, true, true, false },
                new object[] { "MinVersion", "System.String", true,  512, true, true, false },
                new object[] { "MaxVersion", "System.String", true,  512, true, true, false },
                new object[] { "MinSize"   , "System.Int32", true,  -1,  true, true, false },
                new object[] { "MaxSize"   , "System.Int32", true,  -1,  true, true, false },
                new object[] { "MinDate"   , "System.Int32", true,  -1,  true, true, false },
                new object[] { "MaxDate"   , "System.Int32", true,  -1,  true, true, false },
                new object[] { "Languages"  , "System.String", true, 512, true, true, false }
                } },

            new object[] { "TextStyle"   , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "TextStyle" , "System.String", false, 512, true, true, true },
                new object[] { "FaceName"  , "System.String", false, 512, true, true, false },
                new object[] { "Size"      , "System.Int32", false,  -1,  true, true, false },
                new object[] { "Color"     , "System.Int32", true,   -1,  true, true, false },
                new object[] { "StyleBits" , "System.Int32", true,   -1,  true, true, false }
                } },

            new object[] { "TypeLib"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "LibID"     , "System.String", false, 512, true, true, true },
                new object[] { "Language"  , "System.Int32", false,  -1,  true, true, true  },
                new object[] { "Component_", "System.String", false, 512, true, true, true },
                new object[] { "Version"   , "System.Int32", true,   -1,  true, true, false },
                new object[] { "Description", "System.String", true, 512, true, true, false },
                new object[] { "Directory_", "System.String", true, 512, true, true, false },
                new object[] { "Feature_"  , "System.String", false, 512, true, true, false },
                new object[] { "Cost"      , "System.Int32", true,   -1,  true, true, false }
                } },

            new object[] { "UIText", false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Key"       , "System.String", false, 512, true, true, true },
                new object[] { "Text"      , "System.String", true, 512, true, true, false }
                } },

            new object[] { "Upgrade"     , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "UpgradeCode", "System.String", false, 512, true, true, true },
                new object[] { "VersionMin", "System.String", true, 512, true, true, true },
                new object[] { "VersionMax", "System.String", true, 512, true, true, true },
                new object[] { "Language"  , "System.String", true, 512, true, true, true  },
                new object[] { "Attributes", "System.Int32", false,  -1,  true, true, true },
                new object[] { "Remove"    , "System.String", true, 512, true, true, false },
                new object[] { "ActionProperty", "System.String", false, 512, true, true, false }
                } },

            new object[] { "Verb"        , false, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Extension_", "System.String", false, 512, true, true, true },
                new object[] { "Verb"      , "System.String", false, 512, true, true, true },
                new object[] { "Sequence"  , "System.Int32", true,   -1,  true, true, false },
                new object[] { "Command"   , "System.String", true,  512, true, true, false },
                new object[] { "Argument"  , "System.String", true,  512, true, true, false }
                } },

            new object[] { "Property"    , true, new object[] {
                /* Column Name,       Type, Null?, Max, Key, Temporary, Localizable */
                new object[] { "Property"  , "System.String", false, 512, true, true, false },
                new object[] { "Value"     , "System.String", false,  -1, true, true, false }
                } }
            
        };
    }
}
