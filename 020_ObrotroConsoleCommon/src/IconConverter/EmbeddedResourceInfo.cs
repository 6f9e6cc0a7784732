namespace Obrotro.Console.Common.IconConverter
{
    /// <summary>An embedded resource: its manifest name and its bytes (an icon's as an ICO file).</summary>
    public sealed class EmbeddedResourceInfo
    {
        public EmbeddedResourceInfo(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; private set; }

        public byte[] Data { get; private set; }
    }
}
