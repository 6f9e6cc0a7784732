using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.ShortcutDiscovery;

namespace Obrotro.Fenvavel.StartMenuScan
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class StartMenuData {
        
        private StartMenuDataShortcut[] itemsField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Shortcut", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public StartMenuDataShortcut[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }

        public static StartMenuData Diff(StartMenuData before, StartMenuData after)
        {
            return new StartMenuData()
            {
                Items = after.Items.Except(before.Items).ToArray()
            };
        }

        public static StartMenuData GetStartMenuDataFromSystem()
        {
            var shortcuts = ShortcutEnumerator.Execute().ToList();

            return new StartMenuData()
            {
                Items = shortcuts.Select(x => {
                    Shortcut shortcut = new Shortcut(x.ShortcutPath);
                    return new StartMenuDataShortcut(x,shortcut);
                }).ToArray()
            };
        }

        public string ToXML()
        {
            using (var stringWriter = new StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            {
                using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
                {
                    _serializer.Serialize(writer, this);
                }
                return stringWriter.ToString();
            }
        }

        public void SaveXML(string outFile)
        {
            using (FileStream stream = File.Create(outFile))
            {
                using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8))
                {
                    _serializer.Serialize(writer, this);
                }
            }
        }

        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(StartMenuData));

        public static StartMenuData LoadXML(string filename)
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                return (StartMenuData)_serializer.Deserialize(reader);
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class StartMenuDataShortcut {
        
        private string executableField;
        
        private string argumentsField;
        
        private string descriptionField;
        
        private string displayNameField;
        
        private string shortcutPathField;
        
        private string workingDirectoryField;
        
        private byte[] iconField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Executable {
            get {
                return this.executableField;
            }
            set {
                this.executableField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Arguments {
            get {
                return this.argumentsField;
            }
            set {
                this.argumentsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DisplayName {
            get {
                return this.displayNameField;
            }
            set {
                this.displayNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ShortcutPath {
            get {
                return this.shortcutPathField;
            }
            set {
                this.shortcutPathField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string WorkingDirectory {
            get {
                return this.workingDirectoryField;
            }
            set {
                this.workingDirectoryField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="base64Binary")]
        public byte[] Icon {
            get {
                return this.iconField;
            }
            set {
                this.iconField = value;
            }
        }

        public StartMenuDataShortcut()
        { }

        public StartMenuDataShortcut(StartMenuShortcut sc, Shortcut shortcut)
        {
            byte[] icon = null;
            try
            {
                icon = shortcut.GetIcon();
            }
            catch (System.Exception)
            {
            }

            Arguments = sc.CommandLineArguments;
            Description = shortcut.Description;
            DisplayName = sc.DisplayName;
            Executable = sc.CommandLineExecutable;
            Icon = icon;
            ShortcutPath = shortcut.ShortcutPath;
            WorkingDirectory = shortcut.WorkingDirectory;
        }

        public override int GetHashCode()
        {
            return GetSafeHashCode(Arguments) ^
                   GetSafeHashCode(Description) ^
                   GetSafeHashCode(DisplayName) ^
                   GetSafeHashCode(Executable) ^
                   GetSafeHashCode(ShortcutPath) ^
                   GetSafeHashCode(WorkingDirectory) ^
                   Adler32(Icon);
        }

        const int MOD_ADLER = 65521;

        private static int Adler32(byte[] data)
        {
            if (data == null)
            {
                return 0;
            }

            uint a = 1, b = 0;
            for (int index = 0; index < data.Length; ++index)
            {
                a = (a + data[index]) % MOD_ADLER;
                b = (b + a) % MOD_ADLER;
            }

            return (int)(b << 16) | (int)a;
        }

        private static int GetSafeHashCode(object obj)
        {
            return (obj == null) ? 0 : obj.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            StartMenuDataShortcut other = obj as StartMenuDataShortcut;

            if (other == null)
            {
                return false;
            }

            return string.Equals(Arguments, other.Arguments, System.StringComparison.Ordinal) &&
                   string.Equals(Description, other.Description, System.StringComparison.Ordinal) &&
                   string.Equals(DisplayName, other.DisplayName, System.StringComparison.Ordinal) &&
                   string.Equals(Executable, other.Executable, System.StringComparison.Ordinal) &&
                   string.Equals(ShortcutPath, other.ShortcutPath, System.StringComparison.Ordinal) &&
                   string.Equals(WorkingDirectory, other.WorkingDirectory, System.StringComparison.Ordinal) &&
                   AreEqual(Icon, other.Icon);
        }

        private static bool AreEqual(byte[] a, byte[] b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
