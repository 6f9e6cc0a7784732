/*
 * Produces an XmlReader on each Create call, hiding where the XML comes from.
 */
using System.Xml;

namespace Obrotro.MSILogAnalyzer
{
    public interface IXmlReaderFactory
    {
        XmlReader Create();
    }
}
